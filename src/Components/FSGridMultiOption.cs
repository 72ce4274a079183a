/*
 * Renders a value picker for a grid column whose options each carry several text fields. A
 * visually hidden select mirrors only whether a value is chosen, so a required column can take
 * part in native form validation. A `details`/`summary` disclosure shows the current option's text
 * and holds a clear button and a table of options with one choose button per row. Choosing or
 * clearing only raises `ValueChanged` with the option value or an empty string, and the displayed
 * choice changes once the parent passes the new `Value` back. Table cells can be localized through
 * the column's resource-class prefix.
 */
using System.Collections.Concurrent;
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Accessible option picker for multi-field rows. The visible structure is a
/// disclosure button plus native table, rather than a nested listbox inside a
/// native select.
/// </summary>
public class FSGridMultiOption<TItem> : ComponentBase
{
    [Inject] private IFSLocalizer Localizer { get; set; } = null!;

    /// <summary>Grid column containing the selectable option collection.</summary>
    [Parameter, EditorRequired] public FSGridColumn<TItem> Column { get; set; } = null!;

    /// <summary>Currently selected row value.</summary>
    [Parameter] public string? Value { get; set; }

    /// <summary>Updates the active row’s typed grid value.</summary>
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fs-grid-multi-option");

        // Holds an empty option and one valued "selected", and marks whichever matches `Value`'s
        // blankness, so `required` fails exactly when no value is chosen. `tabindex` and
        // `aria-hidden` keep this select out of focus order and assistive output.
        __builder.OpenElement(2, "select");
        __builder.AddAttribute(3, "class", "visually-hidden fs-composite-validation");
        __builder.AddAttribute(4, "tabindex", "-1");
        __builder.AddAttribute(5, "aria-hidden", "true");
        __builder.AddAttribute(6, "required", Column.Required);
        __builder.OpenElement(7, "option");
        __builder.AddAttribute(8, "value");
        __builder.AddAttribute(9, "selected", string.IsNullOrWhiteSpace(Value));
        __builder.CloseElement();
        __builder.OpenElement(10, "option");
        __builder.AddAttribute(11, "value", "selected");
        __builder.AddAttribute(12, "selected", !string.IsNullOrWhiteSpace(Value));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\r\n    ");

        __builder.OpenElement(14, "details");
        // Keying on `Value` makes Blazor replace the disclosure element whenever the value
        // changes, so the new element starts in its default, collapsed state.
        __builder.SetKey(Value);

        __builder.OpenElement(15, "summary");
        __builder.AddAttribute(16, "class", "form-select");
        __builder.AddAttribute(17, "aria-label", Column.Title);
        // A null `Value` is passed on as an empty string.
        __builder.AddContent(18, Column.OptionText(Value ?? "", Localizer));
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\r\n        ");

        __builder.OpenElement(20, "button");
        __builder.AddAttribute(21, "type", "button");
        __builder.AddAttribute(22, "class", "btn btn-sm btn-outline-secondary fs-grid-clear-option");
        // Clearing sends an empty string, not null.
        __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValueChanged.InvokeAsync("")));
        __builder.AddContent(24, Localizer.Get("grid.clear_choice", "Limpar seleção"));
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n        ");

        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", "table-responsive border rounded bg-body");
        __builder.OpenElement(28, "table");
        __builder.AddAttribute(29, "class", "table table-sm mb-0");

        __builder.OpenElement(30, "thead");
        __builder.OpenElement(31, "tr");
        // The first header cell labels the button column only for screen readers; the remaining
        // header cells follow `MultiTextFields` in the same order the row cells use.
        __builder.OpenElement(32, "th");
        __builder.OpenElement(33, "span");
        __builder.AddAttribute(34, "class", "visually-hidden");
        __builder.AddContent(35, Column.Title);
        __builder.CloseElement();
        __builder.CloseElement();
        foreach (var field in Column.MultiTextFields)
        {
            __builder.OpenElement(36, "th");
            __builder.AddContent(37, field);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\r\n        ");

        __builder.OpenElement(39, "tbody");
        // A null option collection simply produces an empty table body.
        foreach (var option in Column.MultiFieldOptions ?? Array.Empty<FSGridOption>())
        {
            __builder.OpenElement(40, "tr");
            // The row whose value equals `Value` by ordinal string comparison is highlighted.
            __builder.AddAttribute(41, "class", option.Value == Value ? "table-active" : null);
            __builder.OpenElement(42, "td");
            __builder.OpenElement(43, "button");
            __builder.AddAttribute(44, "type", "button");
            __builder.AddAttribute(45, "class", "btn btn-sm btn-outline-primary");
            // Disabled options stay listed, but their buttons cannot be pressed.
            __builder.AddAttribute(46, "disabled", option.Disabled);
            __builder.AddAttribute(47, "aria-label", Column.OptionText(option.Value, Localizer));
            // Each `foreach` iteration has its own `option` variable, so every button sends its
            // own row's value.
            __builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValueChanged.InvokeAsync(option.Value)));
            __builder.AddContent(49, Column.OptionText(option.Value, Localizer));
            __builder.CloseElement();
            __builder.CloseElement();
            foreach (var field in Column.MultiTextFields)
            {
                __builder.OpenElement(50, "td");
                __builder.AddContent(51, Cell(option, field));
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Looks up the field's text on the option, using "" when the key is absent. Without
    /// translation, that text is returned as is. Otherwise the lookup key is the text itself, or
    /// the text prefixed by `OptionResourceClass` and a dot when a class is set, with the text
    /// passed as the second argument. Example: class "Cores" and text "Azul" give key "Cores.Azul".
    /// </summary>
    private string Cell(FSGridOption option, string field)
    {
        var value = option.MultiTexts.GetValueOrDefault(field) ?? "";
        if (!Column.TranslateOptions)
        {
            return value;
        }

        return Localizer.Get(
            string.IsNullOrWhiteSpace(Column.OptionResourceClass)
                ? value
                : $"{Column.OptionResourceClass}.{value}",
            value);
    }
}
