using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Option editor of a grid column (Radio, ButtonGroup, Matrix, SelectList, ApiSelectList: one value;
/// CheckList: the checked values joined by ';').
/// </summary>
public class FSGridOptionEditor<TItem> : ComponentBase
{
    [Inject] private IFSLocalizer Localizer { get; set; } = null!;

    [Parameter, EditorRequired] public FSGridColumn<TItem> Column { get; set; } = null!;
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>
    /// One random name per instance, so the radio groups of two editors on the same page never
    /// share a selection.
    /// </summary>
    private readonly string _name = "fs-grid-option-" + Guid.NewGuid().ToString("N");
    private bool Multiple => Column.FieldType == FSGridFieldType.CheckList;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // CheckList splits the stored value into tags; every other type treats the whole value,
        // with null read as "", as the single selection.
        var selected = Multiple ? Column.TagValues(Value) : [Value ?? ""];
        var buttons = Column.FieldType == FSGridFieldType.ButtonGroup;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", buttons ? "btn-group btn-group-sm flex-wrap fs-grid-option-editor" : "fs-grid-option-editor");
        builder.AddAttribute(2, "role", Multiple ? "group" : "radiogroup");
        builder.AddAttribute(3, "aria-label", Column.Title);
        // Native checkboxes cannot require "at least one", so a hidden required select does it:
        // its only option stays empty until something is checked.
        if (Multiple && Column.Required)
        {
            builder.OpenElement(4, "select");
            builder.AddAttribute(5, "class", "visually-hidden fs-composite-validation");
            builder.AddAttribute(6, "tabindex", "-1");
            builder.AddAttribute(7, "aria-hidden", "true");
            builder.AddAttribute(8, "required", true);
            builder.OpenElement(9, "option");
            builder.AddAttribute(10, "value", selected.Count > 0 ? "selected" : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        var index = 0;
        foreach (var option in Column.ResolvedOptions)
        {
            var id = _name + "-" + index++;
            var value = option.Value;
            builder.OpenElement(11, "div");
            // The option value is the render key, so option values must be unique within a column.
            builder.SetKey(value);
            builder.AddAttribute(12, "class", buttons ? "d-contents" : "form-check form-check-inline");
            builder.OpenElement(13, "input");
            builder.AddAttribute(14, "id", id);
            builder.AddAttribute(15, "type", Multiple ? "checkbox" : "radio");
            builder.AddAttribute(16, "name", _name);
            builder.AddAttribute(17, "class", buttons ? "btn-check" : "form-check-input");
            builder.AddAttribute(18, "value", value);
            // Matching ignores case, so a stored "a" checks option "A".
            builder.AddAttribute(19, "checked", selected.Contains(value, StringComparer.OrdinalIgnoreCase));
            builder.AddAttribute(20, "disabled", option.Disabled);
            builder.AddAttribute(21, "required", Column.Required && !Multiple);
            builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => Changed(value, args)));
            builder.CloseElement();
            builder.OpenElement(23, "label");
            builder.AddAttribute(24, "for", id);
            builder.AddAttribute(25, "class", buttons ? "btn btn-outline-primary" : "form-check-label");
            builder.AddContent(26, Column.OptionText(value, Localizer));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private Task Changed(string value, ChangeEventArgs args)
    {
        if (!Multiple) return ValueChanged.InvokeAsync(value);
        var values = Column.TagValues(Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (args.Value is true) values.Add(value); else values.Remove(value);
        // The list is rebuilt in option order and tags that match no option are dropped. With
        // options A, B, C and stored "C;A", checking B gives "A;B;C".
        return ValueChanged.InvokeAsync(string.Join(";", Column.ResolvedOptions.Select(option => option.Value).Where(values.Contains)));
    }
}
