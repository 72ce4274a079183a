/*
 * Renders a single native date input for grid editing and passes it to client script along with
 * localized texts. The element reference captured during render is passed, with the culture name
 * and a message dictionary, to FSLocalizedEditors.date after each render. Changes flow back
 * through ValueChanged as the input's string value.
 */
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components.Internal;

public class FSGridDateEditor : ComponentBase
{
    private ElementReference _input;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private IFSLocalizer Localizer { get; set; } = null!;

    [Parameter]
    public string Id { get; set; } = null!;

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public bool Required { get; set; }

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "input");
        builder.AddAttribute(2, "id", Id);
        builder.AddAttribute(3, "type", "date");
        builder.AddAttribute(4, "class", "form-control");
        // Value is passed as the raw string the date input holds, not as a parsed date.
        builder.AddAttribute(5, "value", Value);
        builder.AddAttribute(6, "required", Required);
        builder.AddAttribute(7, "readonly", ReadOnly);
        builder.AddAttribute(8, "aria-label", Label);
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Changed));
        // The captured reference is what OnAfterRenderAsync passes to script, and it is set by the
        // time the after-render call runs.
        builder.AddElementReferenceCapture(10, reference => _input = reference);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// This runs after every render, not only the first, so the message lookup and the script call
    /// repeat each time.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The keys are the names the script receives, and the texts are read from the localizer on
        // each call.
        var messages = new Dictionary<string, string>
        {
            ["required"] = Localizer["common.required"],
            ["invalid"] = Localizer["common.invalid_date"],
            ["previous"] = Localizer["common.previous"],
            ["next"] = Localizer["common.next"],
            ["today"] = Localizer["picker.today"],
            ["clear"] = Localizer["common.clear"],
            ["close"] = Localizer["common.close"],
            ["selectDate"] = Localizer["picker.selectDate"]
        };
        await JS.InvokeVoidAsync("FSLocalizedEditors.date", _input, Localizer.Culture.Name, messages);
    }

    /// <summary>
    /// A missing value is passed on as null rather than as an empty string.
    /// </summary>
    private Task Changed(ChangeEventArgs args) => ValueChanged.InvokeAsync(args.Value?.ToString());
}
