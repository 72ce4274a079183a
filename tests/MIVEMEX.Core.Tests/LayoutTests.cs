/*
 * Renders the display components and checks their markup. The tests cover how inputs are parsed:
 * wifi payloads, JSON or delimited chart data, dates and serialized timeline items. They also
 * cover how refused image URLs and theme values are replaced, and how the accessibility panel and
 * the wizard follow results returned through mocked JS interop. Bar heights are compared as
 * ratios, so the chart's scale factor does not matter.
 */
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Models;
using Microsoft.AspNetCore.Components;

namespace MIVEMEX.Core.Tests;

public class LayoutTests : HostContext
{
    [Fact]
    public void QRCode_builds_the_wifi_payload_and_draws_it_locally()
    {
        var cut = Render<FSQRCode>(p => p.Add(x => x.ID_Componente, 4).Add(x => x.TipoConteudo, "wifi")
            .Add(x => x.WifiSsid, "Casa").Add(x => x.WifiSenha, "a;b"));

        // The semicolon in the password is escaped with a backslash, and the type is WPA although
        // the test never sets one.
        Assert.Equal(@"WIFI:T:WPA;S:Casa;P:a\;b;;", cut.Find("textarea[data-fs-qr-copy-value]").TextContent);
        Assert.NotNull(cut.Find("#FSQRCode_4_Image svg"));
        Assert.StartsWith("data:image/png;base64,", cut.Find(".fs-qrcode__download-png").GetAttribute("href"));
    }

    [Fact]
    public void Chart_draws_one_bar_per_category_of_its_json_source_in_scale()
    {
        var cut = Render<FSChart>(p => p.Add(x => x.FonteDadosJson, """[{"Mes":"Jan","Valor":10},{"Mes":"Fev","Valor":"20"}]"""));

        // SVG attributes use a dot for decimals, so the heights are parsed with the invariant
        // culture.
        var heights = cut.FindAll("svg rect").Select(bar => double.Parse(bar.GetAttribute("height")!, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(2, heights.Length);
        // The values 10 and the string "20" make the first bar half the height of the second, to
        // two decimal places.
        Assert.Equal(heights[1] / 2, heights[0], 2);
        Assert.Equal(["Jan", "Fev"], cut.FindAll(".fs-chart__legend-text").Select(item => item.TextContent));
    }

    [Theory]
    [InlineData("""[{"Mes":" Jan ","Valor":"1,5"},{"Mes":"","Valor":3}]""", null, "Jan")]
    [InlineData(null, "1,5;3", "Item 1")]
    public void Chart_reads_decimal_commas_and_keeps_the_values_of_spaced_or_blank_categories(string? json, string? valores, string first)
    {
        var cut = Render<FSChart>(p => p.Add(x => x.FonteDadosJson, json).Add(x => x.Valores, valores));

        var heights = cut.FindAll("svg rect").Select(bar => double.Parse(bar.GetAttribute("height")!, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.True(heights[0] > 0);
        Assert.Equal(heights[1] / 2, heights[0], 2);
        Assert.Equal([first, "Item 2"], cut.FindAll(".fs-chart__legend-text").Select(item => item.TextContent));
    }

    [Fact]
    public void Chart_splits_a_json_element_by_its_series_alias_and_colours_uncoloured_series_from_the_palette()
    {
        using var json = System.Text.Json.JsonDocument.Parse("""[{"Mes":"Jan","Valor":10,"Serie":"A"},{"Mes":"Jan","Valor":5,"Serie":"B"},{"Mes":"Fev","Valor":7,"Serie":"A"}]""");
        var cut = Render<FSChart>(p => p.Add(x => x.FonteDados, json.RootElement));

        // The Serie field, not the month, becomes the legend, so the rows split into series A and
        // B. Two months by two series give the four bars counted next.
        Assert.Equal(["A", "B"], cut.FindAll(".fs-chart__legend-text").Select(item => item.TextContent));
        Assert.Equal(4, cut.FindAll("svg rect").Count);

        cut = Render<FSChart>(p => p.Add(x => x.Labels, ["Jan"]).Add(x => x.Series, [new("2025", [10m]), new("2026", [8m])]));
        // Neither series sets a colour, so each one takes a different fill from the palette.
        Assert.Equal(2, cut.FindAll("svg rect").Select(bar => bar.GetAttribute("fill")).Distinct().Count());
    }

    [Fact]
    public void Chart_reads_date_categories_day_first_in_the_pt_BR_culture_and_sorts_them()
    {
        var cut = Render<FSChart>(p => p.Add(x => x.TratarEixoXComoData, true).Add(x => x.FormatoDataEixoX, "dd/MM/yyyy")
            .Add(x => x.LabelsTexto, "05/03/2026;01/04/2026;10/02/2026").Add(x => x.Valores, "1;2;3"));

        // Read day first, the dates sort February, March, April. Read month first, they would run
        // 01/04, 05/03, 10/02. The labels keep the text they were given.
        Assert.Equal(["10/02/2026", "05/03/2026", "01/04/2026"], cut.FindAll(".fs-chart__legend-text").Select(item => item.TextContent));
    }

    [Fact]
    public void Tab_click_activates_its_pane_and_reports_the_key()
    {
        string? active = null;
        RenderFragment text(string value) => builder => builder.AddContent(0, value);
        var cut = Render<FSTab>(p => p.Add(x => x.Id, "abas")
            .Add(x => x.Itens, [new("a", "Dados", text("um")), new("b", "Bloqueada", text("dois"), Disabled: true), new("c", "Notas", text("três"))])
            .Add(x => x.AbaAtivaChanged, (string? key) => active = key));

        cut.Find("[data-fs-tab-key=c]").Click();

        Assert.Equal("c", active);
        Assert.Equal("três", cut.Find(".tab-pane.active").TextContent);
        Assert.Equal("c", cut.Find("#abas_Active").GetAttribute("value"));
    }

    [Fact]
    public void Timeline_reads_serialized_items_and_skips_those_without_a_title()
    {
        // Items are split on ;; and fields on |, in the order date, title, text, status. The third
        // item has an empty title and is skipped, and the status words map to the success and
        // danger modifiers.
        var cut = Render<FSTimeline>(p => p.Add(x => x.ItensSerializados, "10/01|Criado|Pedido aberto|sucesso;;11/01|Recusado||erro;;12/01||sem título"));

        var items = cut.FindAll(".fs-timeline__item");
        Assert.Equal(2, items.Count);
        Assert.Contains("fs-timeline__item--success", items[0].ClassName);
        Assert.Equal("Recusado", items[1].QuerySelector("strong")!.TextContent);
        Assert.Contains("fs-timeline__item--danger", items[1].ClassName);
    }

    [Theory]
    [InlineData("/fotos/ana.png", true)]
    [InlineData("javascript:alert(1)", false)]
    public void Avatar_shows_a_safe_image_or_the_initials(string url, bool image)
    {
        var cut = Render<FSAvatar>(p => p.Add(x => x.Nome, "Ana Maria Souza").Add(x => x.ImagemUrl, url).Add(x => x.Status, "ocupado"));

        // A local path renders an img. The script-scheme URL is refused, which leaves no img and
        // shows the initials AS instead. The status word ocupado maps to the busy modifier.
        Assert.Equal(image, cut.FindAll("img").Count == 1);
        Assert.Equal(image ? 0 : 1, cut.FindAll("span[aria-hidden]").Count(span => span.TextContent == "AS"));
        Assert.NotNull(cut.Find(".fs-avatar__status--busy"));
    }

    [Fact]
    public void Theme_scopes_its_variables_and_drops_unsafe_values()
    {
        var cut = Render<FSTheme>(p => p.Add(x => x.EscopoCss, ".painel").Add(x => x.CorPrimaria, "#112233")
            .Add(x => x.CorSucesso, "red;}body{x:y").Add(x => x.Densidade, "compacta")
            .Add(x => x.CssExtra, ".card{color:red;background:url(x)} .x{}"));

        var css = cut.Find("style[data-fs-theme]").TextContent;
        // The refused success colour falls back to the default shown here instead of being
        // dropped, while the primary colour passes through unchanged.
        Assert.StartsWith(".painel{--fs-primary:#112233;--fs-success:#198754;", css);
        Assert.Contains("--fs-density-height:32px", css);
        // The extra rule gets the scope prefix and loses its url declaration, and the empty .x
        // rule leaves nothing after it.
        Assert.EndsWith(".painel .card{color:red;}", css);
        Assert.DoesNotContain("url(", css);
    }

    [Fact]
    public void Acessibilidade_opens_its_panel_and_reflects_the_state_the_script_reports()
    {
        var cut = Render<FSAcessibilidade>(p => p.Add(x => x.ID_Componente, 2));

        cut.Find(".fs-accessibility__trigger").Click();
        cut.Find("[data-action=highContrast]").Click();
        // Clicking an option calls the script with the action name and a second, fixed argument.
        Assert.Equal(new object?[] { "highContrast", "MIVEMEX.Acessibilidade" }, JSInterop.VerifyInvoke("MIVEMEX_Core.accessibility").Arguments);
        // Makes the callback the script would make. InvokeAsync runs it on the renderer's
        // dispatcher so that the re-render it triggers is allowed.
        cut.InvokeAsync(() => cut.Instance.AccessibilityStateChanged(new() { ["highContrast"] = true }));

        Assert.False(cut.Find("#FSAcessibilidade_2_panel").HasAttribute("hidden"));
        Assert.Equal("true", cut.Find("[data-action=highContrast]").GetAttribute("aria-pressed"));
    }

    [Fact]
    public void Wizard_stays_on_a_step_the_script_finds_invalid_then_advances_and_finishes()
    {
        var finished = false;
        // Validation of step 0 stays pending until SetResult is called, while validation of step 1
        // passes from the start. Both are matched on FSWizard_7 and the step index.
        var firstStep = JSInterop.Setup<bool>("MIVEMEX_Core.wizardValidateStep", "FSWizard_7", 0);
        JSInterop.Setup<bool>("MIVEMEX_Core.wizardValidateStep", "FSWizard_7", 1).SetResult(true);
        RenderFragment field = builder => builder.AddMarkupContent(0, "<input required>");
        var cut = Render<FSWizard>(p => p.Add(x => x.ID_Componente, 7)
            .Add(x => x.Etapas, [new("Dados", field), new("Revisão", field)]).Add(x => x.OnFinish, () => finished = true));

        firstStep.SetResult(false);
        cut.Find("[data-fs-wizard-next]").Click();
        Assert.Equal("1 / 2", cut.Find("[data-fs-wizard-counter]").TextContent);

        // Setting true lets the next check of step 0 pass, so Next moves on. Finish then calls
        // OnFinish once step 1 validates.
        firstStep.SetResult(true);
        cut.Find("[data-fs-wizard-next]").Click();
        cut.Find("[data-fs-wizard-finish]").Click();
        Assert.Equal("2 / 2", cut.Find("[data-fs-wizard-counter]").TextContent);
        Assert.True(finished);
    }

    [Fact]
    public void Wizard_progress_width_stays_valid_css_in_a_decimal_comma_culture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // pt-BR writes decimals with a comma, which would make the width invalid CSS. The finally
        // block restores the culture for the tests that follow.
        System.Globalization.CultureInfo.CurrentCulture = new("pt-BR");
        try
        {
            RenderFragment step = builder => builder.AddContent(0, "etapa");
            var cut = Render<FSWizard>(p => p.Add(x => x.EtapaInicial, 1)
                .Add(x => x.Etapas, [new("Um", step), new("Dois", step), new("Três", step), new("Quatro", step)]));

            // Starting at index 1 of four steps, the width is 1/3, written as 33.33 with a dot.
            Assert.Equal("width:33.33%", cut.Find("[data-fs-wizard-progress]").GetAttribute("style"));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void ComponentDocs_documents_the_requested_components_with_the_shipped_semantics()
    {
        // The list is split on semicolons and trimmed. The unknown name yields no article, and
        // FSWizardStep is documented under FSWizardStepDefinition.
        var cut = Render<FSComponentDocs>(p => p.Add(x => x.Componentes, "FSAlert; FSNaoExiste; FSWizardStep").Add(x => x.IncluirBaseComum, false));

        Assert.Equal(["FSAlert", "FSWizardStepDefinition"], cut.FindAll("article h3 code").Select(code => code.TextContent));
        var alert = cut.FindAll("article")[0];
        Assert.StartsWith("Alerta Bootstrap", alert.QuerySelector("p")!.TextContent);
        Assert.StartsWith("<FSAlert ", alert.QuerySelector("pre code")!.TextContent);
        var tipo = alert.QuerySelectorAll("tbody tr").Single(row => row.QuerySelector("code")!.TextContent == "Tipo");
        Assert.Equal("info, sucesso, erro, aviso, primario ou secundario.", tipo.Children[^1].TextContent);
    }
}
