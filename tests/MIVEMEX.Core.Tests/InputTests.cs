/*
 * Renders each MIVEMEX input component on its own through bUnit with a pt-BR localizer. Each test
 * checks what the component reports through its Changed callbacks, the attributes it writes back,
 * and the script calls it makes. The class derives from BunitContext rather than HostContext, so
 * JS interop keeps bUnit's strict default: every script call a component makes must be set up,
 * either in the constructor for all tests or inside the test that needs it. Several tests also
 * re-render with a new parameter to check that a parent's value overrides what was typed.
 */
using System.Globalization;
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Tests;

public class InputTests : BunitContext
{
    /// <summary>
    /// Three value and text pairs; the tests pick options by their index.
    /// </summary>
    private static readonly FSComboBoxItem[] Itens = [new("a", "Alfa"), new("b", "Beta"), new("c", "Gama")];

    public InputTests()
    {
        // The pt-BR localizer supplies the texts asserted below, such as "R$", "Hoje", "Sim",
        // "Nao" and the validation messages.
        Services.AddScoped<IFSLocalizer>(_ => new FSLocalizer { Culture = new CultureInfo("pt-BR") });
        // The dependency register and unregister calls are set up for every test; the dependency
        // test then reads back their arguments.
        JSInterop.SetupVoid("MIVEMEX_Core.dependencyRegister", _ => true).SetVoidResult();
        JSInterop.SetupVoid("MIVEMEX_Core.dependencyUnregister", _ => true).SetVoidResult();
    }

    [Fact]
    public void TxtBox_applies_its_mask_to_what_is_typed()
    {
        string? value = null;
        // ID_Componente 7 gives the input the id TB_7. Typing "123456789-01x" keeps the eleven
        // digits, drops the x and lays them into the 000.000.000-00 pattern.
        var cut = Render<FSTxtBox>(p => p.Add(x => x.ID_Componente, 7).Add(x => x.Mascara, "cpf")
            .Add(x => x.ValorComponenteChanged, (string? v) => value = v));

        cut.Find("#TB_7").Input("123456789-01x");

        Assert.Equal("123.456.789-01", value);
        Assert.Equal("000.000.000-00", cut.Find("#TB_7").GetAttribute("data-mask"));
        Assert.Equal("123.456.789-01", cut.Find("#TB_7").GetAttribute("value"));
    }

    [Fact]
    public void TextArea_reports_the_text_and_marks_a_required_field_valid()
    {
        string? value = null;
        var cut = Render<FSTextArea>(p => p.Add(x => x.ID_Componente, 3).Add(x => x.Obrigatoria, true)
            .Add(x => x.ValorComponenteChanged, (string? v) => value = v));

        // A required textarea that receives text gets is-valid, and its feedback element
        // TA_3_Feedback reads "Válido.".
        cut.Find("textarea").Input("linha 1\nlinha 2");

        Assert.Equal("linha 1\nlinha 2", value);
        Assert.Contains("is-valid", cut.Find("textarea").ClassName);
        Assert.Equal("Válido.", cut.Find("#TA_3_Feedback").TextContent);

        // The parent replacing the text after typing is shown through the textarea's value, as the browser reads it.
        cut.Render(p => p.Add(x => x.ValorComponente, "novo"));
        Assert.Equal("novo", cut.Find("textarea").GetAttribute("value"));
    }

    [Fact]
    public void NumericBox_truncates_a_decimal_unless_decimals_are_allowed()
    {
        decimal? value = null;
        var cut = Render<FSNumericBox>(p => p.Add(x => x.ID_Componente, 4).Add(x => x.Sufixo, "kg")
            .Add(x => x.ValorComponenteChanged, (decimal? v) => value = v));

        // "12.7" becomes 12, not 13, so the decimal part is dropped rather than rounded. The value
        // attribute shows the same 12.
        cut.Find("input").Change("12.7");

        Assert.Equal(12m, value);
        Assert.Equal("12", cut.Find("input").GetAttribute("value"));
        Assert.Equal("kg", cut.Find(".input-group-text").TextContent);
    }

    [Fact]
    public void CurrencyBox_reads_the_browser_number_and_shows_the_culture_symbol()
    {
        decimal? value = null;
        var cut = Render<FSCurrencyBox>(p => p.Add(x => x.ID_Componente, 5)
            .Add(x => x.ValorComponenteChanged, (decimal? v) => value = v));

        // The culture is pt-BR, yet the dot-decimal browser number "1234.56" is read as 1234.56
        // and written back unchanged. The prefix shows the culture's currency symbol.
        cut.Find("input").Change("1234.56");

        Assert.Equal(1234.56m, value);
        Assert.Equal("1234.56", cut.Find("input").GetAttribute("value"));
        Assert.Equal("R$", cut.Find(".input-group-text").TextContent);
    }

    /// <summary>
    /// Sets up the script calls that the combo and select boxes make.
    /// </summary>
    private void SetupChoice()
    {
        JSInterop.SetupVoid("MIVEMEX_Core.choiceInitialize", _ => true).SetVoidResult();
        JSInterop.Setup<bool>("MIVEMEX_Core.initializeCompositeValidation", _ => true).SetResult(true);
        JSInterop.SetupVoid("MIVEMEX_Core.choiceFocusMenu", _ => true).SetVoidResult();
        JSInterop.SetupVoid("MIVEMEX_Core.choiceFocus", _ => true).SetVoidResult();
    }

    [Fact]
    public void ComboBox_in_select_mode_opens_picks_one_option_and_closes()
    {
        SetupChoice();
        string? value = null;
        var cut = Render<FSComboBox>(p => p.Add(x => x.Id, "uf").Add(x => x.Itens, Itens)
            .Add(x => x.ValorComponenteChanged, (string? v) => value = v));

        // Clicking the button opens the list. Picking the second option reports "b", stores it in
        // the hidden value input, shows Beta on the button and closes the list. The last
        // choiceFocus call receives the list id and the button id.
        cut.Find("#uf_select").Click();
        Assert.Contains("show", cut.Find("#uf_fsselect_list").ClassName);
        cut.FindAll("#uf_fsselect_list button[role=option]")[1].Click();

        Assert.Equal("b", value);
        Assert.Equal("b", cut.Find("#uf_select_value").GetAttribute("value"));
        Assert.Equal("Beta", cut.Find("#uf_select").TextContent);
        Assert.DoesNotContain("show", cut.Find("#uf_fsselect_list").ClassName);
        Assert.Equal(["uf_fsselect", "uf_select"], JSInterop.VerifyInvoke("MIVEMEX_Core.choiceFocus").Arguments);
    }

    [Fact]
    public void ComboBox_in_check_mode_keeps_every_checked_option_joined_by_the_separator()
    {
        SetupChoice();
        string? joined = null;
        var cut = Render<FSComboBox>(p => p.Add(x => x.Id, "cores").Add(x => x.Itens, Itens).Add(x => x.SelectMode, "check")
            .Add(x => x.ValoresComponenteChanged, (string? v) => joined = v));

        // Checking a, then c, then unchecking a leaves "c". Checking b then gives "c;b", so values
        // follow the order they were checked, not list order, while the display text joins the
        // labels with commas.
        cut.FindAll("input[type=checkbox]")[0].Change(true);
        cut.FindAll("input[type=checkbox]")[2].Change(true);
        cut.FindAll("input[type=checkbox]")[0].Change(false);

        Assert.Equal("c", joined);
        cut.FindAll("input[type=checkbox]")[1].Change(true);
        Assert.Equal("c;b", joined);
        Assert.Equal("Gama, Beta", cut.Find("#cores_select").TextContent);
    }

    [Fact]
    public void SelectBox_in_tag_mode_shows_a_chip_per_value_and_removes_it()
    {
        SetupChoice();
        IReadOnlyList<string>? values = null;
        var cut = Render<FSSelectBox>(p => p.Add(x => x.Id, "tags").Add(x => x.Itens, Itens).Add(x => x.SelectMode, "tags")
            .Add(x => x.ValoresSelecionadosChanged, (IReadOnlyList<string>? v) => values = v));

        // In tag mode the checked Beta becomes a chip and leaves the checkbox list, so two
        // checkboxes remain. Removing the chip empties both the reported values and the chips.
        cut.FindAll("input[type=checkbox]")[1].Change(true);

        Assert.Equal(["b"], values);
        Assert.Equal("Beta", cut.Find(".badge span").TextContent);
        Assert.Equal(2, cut.FindAll("input[type=checkbox]").Count);
        cut.Find(".fs-combobox-tag-remove").Click();
        Assert.Empty(values!);
        Assert.Empty(cut.FindAll(".badge"));
    }

    [Fact]
    public void MultiSelectBox_takes_the_selected_options_of_the_list()
    {
        IReadOnlyList<string>? values = null;
        var cut = Render<FSMultiSelectBox>(p => p.Add(x => x.Id, "m").Add(x => x.OpcoesTexto, "Norte;Sul;Leste")
            .Add(x => x.OpcoesValores, "N;S;L").Add(x => x.ValoresComponenteChanged, (IReadOnlyList<string> v) => values = v));

        // The event carries a string array, the way a browser multiple select reports its
        // selection.
        cut.Find("select").TriggerEvent("onchange", new Microsoft.AspNetCore.Components.ChangeEventArgs { Value = new[] { "N", "L" } });

        Assert.Equal(["N", "L"], values);
        Assert.Equal(["N", "L"], cut.FindAll("option[selected]").Select(o => o.GetAttribute("value")));
    }

    [Fact]
    public void RadioButtonList_selects_the_changed_option()
    {
        string? value = null;
        var cut = Render<FSRadioButtonList>(p => p.Add(x => x.ID_ComponentesGrupo, 9).Add(x => x.Opcoes, "Sim;Não")
            .Add(x => x.ValorComponenteChanged, (string? v) => value = v));

        // Changing the second radio reports "Não" and moves the checked attribute onto it.
        cut.FindAll("input[type=radio]")[1].Change("Não");

        Assert.Equal("Não", value);
        Assert.True(cut.FindAll("input[type=radio]")[1].HasAttribute("checked"));
        Assert.False(cut.FindAll("input[type=radio]")[0].HasAttribute("checked"));

        // A parent bound to ValorComponente alone changes it after the pick.
        cut.Render(p => p.Add(x => x.ValorComponente, "Sim"));
        Assert.True(cut.FindAll("input[type=radio]")[0].HasAttribute("checked"));
        Assert.False(cut.FindAll("input[type=radio]")[1].HasAttribute("checked"));
    }

    [Fact]
    public void CheckBoxList_is_valid_once_the_minimum_is_checked()
    {
        // The group is set up in the script with its id GCK_8, the minimum of 2 and the localized
        // message. One checked box is below the minimum and marks the inputs invalid; a second box
        // makes them valid and reports "a,c".
        JSInterop.SetupVoid("MIVEMEX_Core.checkboxGroupInitialize", _ => true).SetVoidResult();
        string? text = null;
        var cut = Render<FSCheckBoxList>(p => p.Add(x => x.ID_ComponentesGrupo, 8).Add(x => x.OpcoesTexto, "a;b;c")
            .Add(x => x.Obrigatoria, true).Add(x => x.MinimoSelecionadosObrigatorio, 2)
            .Add(x => x.ValoresTextoChanged, (string? v) => text = v));

        Assert.Equal(["GCK_8", 2, "Selecione pelo menos 2 opções."],
            JSInterop.VerifyInvoke("MIVEMEX_Core.checkboxGroupInitialize").Arguments);
        cut.FindAll("input")[0].Change(true);
        Assert.Contains("is-invalid", cut.FindAll("input")[0].ClassName);
        cut.FindAll("input")[2].Change(true);

        Assert.Equal("a,c", text);
        Assert.Contains("is-valid", cut.FindAll("input")[0].ClassName);
    }

    [Fact]
    public async Task TagBox_commits_a_typed_tag_when_the_script_forwards_Enter()
    {
        SetupChoice();
        JSInterop.SetupVoid("MIVEMEX_Core.setFieldValidity", _ => true).SetVoidResult();
        string? serialized = null;
        FSTagBoxSelection? selection = null;
        // The tag box starts with "azul". Typed text is trimmed, and the Enter key is sent by
        // calling TagKeyAsync directly, standing in for the script. The new tag is appended after
        // the existing one, and the typed text is cleared.
        var cut = Render<FSTagBox>(p => p.Add(x => x.ID_Componente, 6).Add(x => x.ValorComponente, "azul")
            .Add(x => x.ValorComponenteChanged, (string? v) => serialized = v)
            .Add(x => x.OnClientSelect, (FSTagBoxSelection s) => selection = s));

        cut.Find("#TBTAG_INPUT_6").Input(" Verde ");
        await cut.InvokeAsync(() => cut.Instance.TagKeyAsync("Enter"));

        Assert.Equal("azul;Verde", serialized);
        Assert.Equal(["azul", "Verde"], selection!.Tags);
        Assert.Equal("azul;Verde", cut.Find("#TBTAG_VALUE_6").GetAttribute("value"));
        Assert.Equal(["azul×", "Verde×"], cut.FindAll("#TBTAG_CHIPS_6 .badge").Select(b => b.TextContent));
        Assert.Null(cut.Find("#TBTAG_INPUT_6").GetAttribute("value"));
    }

    [Fact]
    public void Switch_reports_the_toggle_and_shows_the_localized_state()
    {
        bool? value = null;
        // The label shows "Nao" before any toggle and "Sim" after it, and the checkbox gets the
        // checked attribute.
        var cut = Render<FSSwitch>(p => p.Add(x => x.ID_Componente, 2).Add(x => x.ValorComponenteChanged, (bool v) => value = v));
        Assert.Equal("Nao", cut.Find("label.form-check-label").TextContent);

        cut.Find("#SW_2").Change(true);

        Assert.True(value);
        Assert.Equal("Sim", cut.Find("label.form-check-label").TextContent);
        Assert.True(cut.Find("#SW_2").HasAttribute("checked"));
    }

    [Fact]
    public void ColorPicker_keeps_a_hex_colour_and_falls_back_on_anything_else()
    {
        string? value = null;
        var cut = Render<FSColorPicker>(p => p.Add(x => x.ID_Componente, 1).Add(x => x.ValorComponenteChanged, (string? v) => value = v));

        // A hex colour is kept as typed. Any other text is replaced by #0d6efd in both the
        // callback and the input.
        cut.Find("#CP_1").Input("#FF8800");
        Assert.Equal("#FF8800", value);
        cut.Find("#CP_1").Input("red;background:url(x)");
        Assert.Equal("#0d6efd", value);
        Assert.Equal("#0d6efd", cut.Find("#CP_1").GetAttribute("value"));
    }

    [Fact]
    public void Calendario_starts_the_picker_in_the_culture_and_parses_the_picked_date()
    {
        // The picker starts with the input id, the culture name, the culture's date pattern and a
        // dictionary of labels in which "today" is "Hoje".
        JSInterop.SetupVoid("MIVEMEX_Core.calendarInitialize", _ => true).SetVoidResult();
        DateOnly? value = null;
        var cut = Render<FSCalendario>(p => p.Add(x => x.Id, "nasc").Add(x => x.ValorComponenteChanged, (DateOnly? v) => value = v));

        var init = JSInterop.VerifyInvoke("MIVEMEX_Core.calendarInitialize").Arguments;
        Assert.Equal(["dataInput_nasc", "pt-BR", "dd/MM/yyyy"], init.Take(3));
        Assert.Equal("Hoje", ((IReadOnlyDictionary<string, string>)init[3]!)["today"]);
        // "25/12/2024" is parsed in the dd/MM/yyyy pattern as 25 December 2024.
        cut.Find("#dataInput_nasc").Change("25/12/2024");

        Assert.Equal(new DateOnly(2024, 12, 25), value);
        Assert.Equal("25/12/2024", cut.Find("#dataInput_nasc").GetAttribute("value"));

        // A parent bound to ValorComponente alone clears it after the pick.
        cut.Render(p => p.Add(x => x.ValorComponente, (DateOnly?)null));
        Assert.Equal("", cut.Find("#dataInput_nasc").GetAttribute("value"));
    }

    [Fact]
    public void DateTimePicker_starts_the_picker_with_time_and_parses_date_and_time()
    {
        JSInterop.SetupVoid("MIVEMEX_Core.dateTimeInitialize", _ => true).SetVoidResult();
        DateTime? value = null;
        // The first six arguments are the input id, culture, pattern with time, the 15-minute
        // increment, then true and false.
        var cut = Render<FSDateTimePicker>(p => p.Add(x => x.Id, "ini").Add(x => x.IncrementoMinutos, 15)
            .Add(x => x.ValorComponenteChanged, (DateTime? v) => value = v));

        Assert.Equal(["dateTimeInput_ini", "pt-BR", "dd/MM/yyyy HH:mm", 15, true, false],
            JSInterop.VerifyInvoke("MIVEMEX_Core.dateTimeInitialize").Arguments.Take(6));
        cut.Find("#dateTimeInput_ini").Change("25/12/2024 14:30");

        Assert.Equal(new DateTime(2024, 12, 25, 14, 30, 0), value);
    }

    [Fact]
    public void FormValidation_blocks_the_EditForm_submit_until_the_fields_are_valid()
    {
        // An empty submit reports a required-field message. With TB_1 filled and NB_2 set to 20,
        // the submit reports an invalid value and Enviado stays false. With NB_2 at 5 the messages
        // clear and the submit goes through.
        var cut = Render<Hosts.InputFormHost>();

        cut.Find("form").Submit();
        Assert.Equal(["Campo obrigatório."], cut.FindAll(".validation-message").Select(m => m.TextContent));
        cut.Find("#TB_1").Input("Ana");
        cut.Find("#NB_2").Change("20");
        cut.Find("form").Submit();
        Assert.Equal(["Valor inválido."], cut.FindAll(".validation-message").Select(m => m.TextContent));
        Assert.False(cut.Instance.Enviado);

        cut.Find("#NB_2").Change("5");
        cut.Find("form").Submit();
        Assert.Empty(cut.FindAll(".validation-message"));
        Assert.True(cut.Instance.Enviado);
    }

    [Fact]
    public void FormValidation_without_Owner_or_Expression_reports_its_error_to_the_EditForm()
    {
        var enviado = false;
        // FSFormValidation has only an Error, with no Owner or Expression. The message still
        // reaches the EditForm, shows in ValidationSummary and blocks OnValidSubmit.
        var cut = Render<EditForm>(p => p.Add(x => x.Model, new object()).Add(x => x.OnValidSubmit, () => enviado = true)
            .Add(x => x.ChildContent, (RenderFragment<EditContext>)(_ => builder =>
            {
                builder.OpenComponent<FSFormValidation>(0);
                builder.AddComponentParameter(1, nameof(FSFormValidation.Error), "Informe o nome.");
                builder.CloseComponent();
                builder.OpenComponent<ValidationSummary>(2);
                builder.CloseComponent();
            })));

        cut.Find("form").Submit();

        Assert.Equal(["Informe o nome."], cut.FindAll(".validation-message").Select(m => m.TextContent));
        Assert.False(enviado);
    }

    [Fact]
    public async Task A_child_field_is_shown_once_the_script_reports_its_parent_has_a_value()
    {
        // Before the parent has a value, the child wrapper is hidden with display:none and its
        // fieldset is disabled.
        var cut = Render<Hosts.InputDependencyHost>();
        Assert.Equal("display:none;", cut.Find("#componente_2").GetAttribute("style"));
        Assert.True(cut.Find("#componente_2 fieldset").HasAttribute("disabled"));

        cut.Find("#TB_1").Input("sim");
        // The last registration for each field is read. The parent's carries the value list
        // ["sim"] at index 5 and false, true at indexes 7 and 8. The child's carries 1 and null at
        // indexes 3 and 4, with 1 being the parent's id.
        var parent = JSInterop.Invocations["MIVEMEX_Core.dependencyRegister"].Last(i => Equals(i.Arguments[2], "1")).Arguments;
        var child = JSInterop.Invocations["MIVEMEX_Core.dependencyRegister"].Last(i => Equals(i.Arguments[2], "2")).Arguments;
        Assert.Equal(["sim"], (IEnumerable<string>)parent[5]!);
        Assert.Equal([false, true], parent.Skip(7).Take(2));
        Assert.Equal([1, null], child.Skip(3).Take(2));
        // SetActiveAsync(true) on the observer whose ParentId is 1 stands in for the script's
        // report that the parent now has a value. After it, the child is shown and enabled, and
        // typing in it reaches the host's Filho.
        await cut.InvokeAsync(() => cut.FindComponents<FSDependencyObserver>()
            .Single(o => o.Instance.ParentId == 1).Instance.SetActiveAsync(true));

        Assert.Null(cut.Find("#componente_2").GetAttribute("style"));
        Assert.False(cut.Find("#componente_2 fieldset").HasAttribute("disabled"));
        cut.Find("#TB_2").Input("detalhe");
        Assert.Equal("detalhe", cut.Instance.Filho);
    }
}
