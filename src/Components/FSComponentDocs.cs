/*
 * Builds a documentation page listing MIVEMEX components and their properties. OnParametersSet
 * runs before each render; it turns the requested names (or the built-in default list) into
 * normalized lookup keys and matches them case-insensitively against FSComponentCatalog.Discover.
 * It then stores the matching descriptors, in request order, in _catalog. BuildRenderTree only
 * reads _catalog, which is the only state the two methods share. For each component it emits a
 * heading, a property count, an optional summary and example, and a table with a row per property.
 * Requested names the catalog does not know are dropped without a message.
 */
using System.Globalization;
using MIVEMEX.Core.Documentation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Tabela automatica de documentacao dos componentes MIVEMEX, lida por reflection.
/// Mostra as propriedades de cada componente,
/// com nome, tipo, padrao, origem e descricao.
/// </summary>
public class FSComponentDocs : FSComponentBase
{
    /// <summary>
    /// Used whenever Componentes is blank; the order here is the order the articles appear in.
    /// Entries go through NormalizeName like any request, so FSGridItem is looked up as
    /// FSGridColumn and FSWizardStep as FSWizardStepDefinition.
    /// </summary>
    private static readonly string[] DefaultComponentNames =
    [
        "FSAcessibilidade",
        "FSLoginSocial",
        "FSUsuarioLogado",
        "FSPermissao",
        "FSToast",
        "FSMenu",
        "FSMenuEntry",
        "FSMenuFlatEntry",
        "FSTab",
        "FSTabDefinition",
        "FSLoadingOverlay",
        "FSDependencyValidator",
        "FSTheme",
        "FSAlert",
        "FSModal",
        "FSAvatar",
        "FSTimeline",
        "FSWizard",
        "FSWizardStep",
        "FSKanban",
        "FSTxtBox",
        "FSTextArea",
        "FSLabel",
        "FSHTMLEditor",
        "FSNumericBox",
        "FSCurrencyBox",
        "FSComboBox",
        "FSSelectBox",
        "FSMultiSelectBox",
        "FSRadioButtonList",
        "FSCheckBoxList",
        "FSTagBox",
        "FSSwitch",
        "FSColorPicker",
        "FSCalendario",
        "FSDateTimePicker",
        "FSSignaturePad",
        "FSQRCode",
        "FSUpload",
        "FSFileList",
        "FSFileManager",
        "FSChart",
        "FSGrid",
        "FSGridItem",
        "FSGridOption",
        "FSOption",
        "FSComboBoxItem",
        "FSChartSeries",
        "FSKanbanColumn",
        "FSKanbanCard",
        "FSKanbanMove",
        "FSTimelineEntry",
        "FSSelectionChange",
        "FSTagBoxSelection",
        "FSUploadCompletion",
        "FSComponentDocs"
    ];

    /// <summary>
    /// Names separated by ';' or ','. Empty pieces are dropped and the rest are trimmed, so
    /// "FSModal; fsalert,,FSModal" yields FSModal and fsalert; the repeated FSModal is removed
    /// case-insensitively.
    /// </summary>
    [Parameter] public string? Componentes { get; set; }

    [Parameter] public string? DocsCssClass { get; set; }

    [Parameter] public string Titulo { get; set; } = "Documentacao automatica";

    [Parameter] public string Descricao { get; set; } = "Tabela gerada por reflection a partir das propriedades publicas dos controles.";

    /// <summary>
    /// Passed straight to FSComponentCatalog.Discover as its second argument on every parameter
    /// set.
    /// </summary>
    [Parameter] public bool IncluirBaseComum { get; set; } = true;

    /// <summary>
    /// Gates the summary, the example block, and both the Descricao header cell and the matching
    /// body cells, so the header and row column counts stay equal.
    /// </summary>
    [Parameter] public bool MostrarDescricoes { get; set; } = true;

    /// <summary>
    /// Starts empty and is replaced as a whole array in OnParametersSet, never modified in place.
    /// </summary>
    private IReadOnlyList<FSComponentDescriptor> _catalog = [];

    /// <summary>
    /// Blank DocsCssClass is filtered out, so null gives "fs-component-docs" and "dark" gives
    /// "fs-component-docs dark" with no trailing space.
    /// </summary>
    private string ResolvedCssClass => string.Join(
        ' ',
        new[]
        {
            "fs-component-docs",
            DocsCssClass
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per source position, including those inside loops;
        // Blazor uses them to diff repeated articles and rows.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", EffectiveId);
        builder.AddAttribute(2, "class", ResolvedCssClass);
        builder.AddAttribute(3, "style", ResolveContainerStyle(0));
        // Added after id, class and style, so a splatted attribute with one of those names
        // replaces the value set above.
        builder.AddMultipleAttributes(4, AdditionalAttributes);

        // The whitespace check happens first, so a blank Titulo removes the heading entirely and
        // DefaultText's fallback is never shown.
        if (!string.IsNullOrWhiteSpace(Titulo))
        {
            builder.OpenElement(5, "h2");
            builder.AddAttribute(6, "class", "h4 mb-2");
            builder.AddContent(7, DefaultText(Titulo, "Documentacao automatica"));
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Descricao))
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "text-secondary mb-3");
            builder.AddContent(10, DefaultText(Descricao, "Tabela gerada por reflection a partir das propriedades publicas dos controles."));
            builder.CloseElement();
        }

        // This early exit must close both the warning div and the outer section before returning.
        // Otherwise the final CloseElement at the end of the method is skipped and the tree stays
        // unbalanced.
        if (_catalog.Count == 0)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert alert-warning mb-0");
            builder.AddContent(13, UI("Nenhum componente encontrado para documentar."));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        foreach (var component in _catalog)
        {
            builder.OpenElement(14, "article");
            builder.AddAttribute(15, "class", "fs-component-docs__component mb-4");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "d-flex align-items-center justify-content-between gap-3 mb-2 flex-wrap");
            builder.OpenElement(18, "h3");
            builder.AddAttribute(19, "class", "h5 mb-0");
            builder.OpenElement(20, "code");
            builder.AddContent(21, component.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "badge text-bg-light border");
            // Count of properties already stored in the descriptor, formatted with the current
            // culture, e.g. "12 propriedades".
            builder.AddContent(24, string.Format(CultureInfo.CurrentCulture, UI("{0} propriedades"), component.Properties.Count));
            builder.CloseElement();
            builder.CloseElement();

            if (MostrarDescricoes && !string.IsNullOrWhiteSpace(component.Summary))
            {
                builder.OpenElement(25, "p");
                builder.AddContent(26, component.Summary);
                builder.CloseElement();
            }

            if (MostrarDescricoes && !string.IsNullOrWhiteSpace(component.Example))
            {
                builder.OpenElement(27, "details");
                builder.AddAttribute(28, "class", "mb-2");
                builder.OpenElement(29, "summary");
                builder.AddContent(30, UI("Exemplo de uso"));
                builder.CloseElement();
                builder.OpenElement(31, "pre");
                builder.AddAttribute(32, "class", "p-2 bg-body-tertiary border rounded");
                builder.OpenElement(33, "code");
                builder.AddContent(34, component.Example);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // A component with no own public properties gets a notice instead of an empty table.
            if (component.Properties.Count == 0)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "alert alert-secondary mb-0");
                builder.AddContent(37, UI("Nenhuma propriedade publica propria encontrada."));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "table-responsive");
                builder.OpenElement(40, "table");
                builder.AddAttribute(41, "class", "table table-sm align-middle mb-0 fs-component-docs__table");

                builder.OpenElement(42, "thead");
                builder.OpenElement(43, "tr");
                builder.OpenElement(44, "th");
                builder.AddContent(45, UI("Propriedade"));
                builder.CloseElement();
                builder.OpenElement(46, "th");
                builder.AddContent(47, UI("Tipo"));
                builder.CloseElement();
                builder.OpenElement(48, "th");
                builder.AddContent(49, UI("Padrao"));
                builder.CloseElement();
                builder.OpenElement(50, "th");
                builder.AddContent(51, UI("Origem"));
                builder.CloseElement();
                if (MostrarDescricoes)
                {
                    builder.OpenElement(52, "th");
                    builder.AddContent(53, UI("Descricao"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(54, "tbody");
                foreach (var property in component.Properties)
                {
                    builder.OpenElement(55, "tr");

                    builder.OpenElement(56, "td");
                    builder.OpenElement(57, "code");
                    builder.AddContent(58, property.Name);
                    builder.CloseElement();
                    if (property.Required)
                    {
                        builder.OpenElement(59, "span");
                        builder.AddAttribute(60, "class", "badge text-bg-secondary ms-1");
                        builder.AddContent(61, UI("Obrigatorio"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(62, "td");
                    builder.OpenElement(63, "code");
                    builder.AddContent(64, property.Type);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(65, "td");
                    // Three cases: no known default shows a dash, a known default of null shows
                    // "vazio", and anything else shows the value as code.
                    if (!property.HasDefaultValue)
                    {
                        builder.AddMarkupContent(66, "<span class=\"text-secondary\">-</span>");
                    }
                    else if (property.DefaultValue == null)
                    {
                        builder.OpenElement(67, "span");
                        builder.AddAttribute(68, "class", "text-secondary");
                        builder.AddContent(69, UI("vazio"));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(70, "code");
                        builder.AddContent(71, property.DefaultValue);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(72, "td");
                    builder.AddContent(73, property.Origin);
                    builder.CloseElement();

                    if (MostrarDescricoes)
                    {
                        builder.OpenElement(74, "td");
                        builder.AddContent(75, property.Description);
                        builder.CloseElement();
                    }

                    // Closes the row; the three closes after the loop then end tbody, table and
                    // the responsive wrapper, in that order.
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the article opened for this component.
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // A null or whitespace Componentes falls back to the full default list rather than to an
        // empty request.
        var requested = string.IsNullOrWhiteSpace(Componentes)
            ? DefaultComponentNames
            : Componentes.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Keys are normalized names compared ignoring case. ToDictionary requires that no two
        // discovered names normalize to the same key, or it throws.
        var discovered = FSComponentCatalog.Discover(null, IncluirBaseComum)
            .ToDictionary(item => NormalizeName(item.Name), StringComparer.OrdinalIgnoreCase);

        // Normalization runs before Distinct, so "FSGridItem" and "fsgriditem" collapse to one
        // entry. Lookups then return the discovered descriptor, whose Name keeps the catalog's own
        // casing.
        _catalog = requested
            .Select(NormalizeName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(discovered.ContainsKey)
            .Select(name => discovered[name])
            .ToArray();
    }

    /// <summary>
    /// Trims the name and cuts any generic suffix, then maps a few alias names.
    /// "FSGridItem&lt;T&gt;" becomes "FSGridItem", matches "fsgriditem" and returns "FSGridColumn".
    /// "FSTab&lt;T&gt;" returns "FSTab" with its casing unchanged.
    /// </summary>
    private static string NormalizeName(string name)
    {
        var trimmed = name.Trim();
        var genericMarker = trimmed.IndexOf('<');
        var baseName = genericMarker < 0 ? trimmed : trimmed[..genericMarker];
        return baseName.ToLowerInvariant() switch
        {
            "fsgriditem" => "FSGridColumn",
            "fswizardstep" => "FSWizardStepDefinition",
            "fsmenuitem" => "FSMenuEntry",
            "fstabitem" => "FSTabDefinition",
            _ => baseName
        };
    }
}
