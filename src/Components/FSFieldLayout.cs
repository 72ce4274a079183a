/*
 * Lays out one form field as a container with a label column and an input column, and embeds an
 * `FSDependencyObserver` that publishes the field's dependency settings to script. The field
 * counts as active when `DependencyEnabled` says so or, when that is null, when `IDComponentePai`
 * is zero. It is visible only when active and not `Hidden`. Invisible fields get the hidden style,
 * `aria-hidden` and `inert`, while inactive ones disable the fieldset around `ChildContent`.
 * Activity changes reported by script reach the caller through `DependencyChanged`; layout members
 * such as `Hidden`, `HiddenStyle` and the CSS-class helpers come from `FSComponentBase`.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Security;

namespace MIVEMEX.Core.Components;

public class FSFieldLayout : FSComponentBase
{
    /// <summary>Unique component token used by dependency rules.</summary>
    [Parameter]
    public string? DependencyToken { get; set; }

    /// <summary>Comma-separated component tokens controlled by this field.</summary>
    [Parameter]
    public string? DependencyChildren { get; set; }

    /// <summary>Logical response stored for field dependency rules.</summary>
    [Parameter]
    public string? DependencyResponse { get; set; }

    /// <summary>Whether this field is active; when unset, only fields without a parent are active.</summary>
    [Parameter]
    public bool? DependencyEnabled { get; set; }

    /// <summary>Fires when the dependency rules make this field active or inactive.</summary>
    [Parameter]
    public EventCallback<bool> DependencyChanged { get; set; }

    [Parameter]
    public IReadOnlyList<string> DependencyValues { get; set; } = Array.Empty<string>();

    [Parameter, EditorRequired]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public bool Obrigatoria { get; set; }

    [Parameter]
    public int IDComponentePai { get; set; }

    [Parameter]
    public string? ContainerId { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // An explicit `DependencyEnabled` wins; otherwise a field with `IDComponentePai` 0 is
        // active and one with 5 is inactive.
        var active = DependencyEnabled ?? IDComponentePai == 0;
        // A `Hidden` field that is still active is not shown, yet its fieldset stays enabled,
        // because `disabled` below depends on `active` alone.
        var visible = !Hidden && active;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", ContainerId);
        __builder.AddAttribute(2, "class", "fs-component-field " + ContainerCssClass);
        // Blazor omits attributes whose value is null, so visible fields get no inline style and
        // no `aria-hidden`; the hidden style passes through `FSCssSecurity.Declarations` before
        // output.
        __builder.AddAttribute(3, "style", visible ? null : FSCssSecurity.Declarations(HiddenStyle));
        __builder.AddAttribute(4, "aria-hidden", visible ? null : "true");
        // As a boolean attribute, `inert` is written only when true, making the whole invisible
        // container non-interactive.
        __builder.AddAttribute(5, "inert", !visible);

        // The observer sits inside the container, and `RootId` receives the same `ContainerId`, so
        // script can locate the element it governs.
        __builder.OpenComponent<FSDependencyObserver>(6);
        __builder.AddComponentParameter(7, "RootId", ContainerId);
        __builder.AddComponentParameter(8, "Token", DependencyToken);
        __builder.AddComponentParameter(9, "ParentId", IDComponentePai);
        __builder.AddComponentParameter(10, "Children", DependencyChildren);
        __builder.AddComponentParameter(11, "Values", DependencyValues);
        __builder.AddComponentParameter(12, "Response", DependencyResponse);
        __builder.AddComponentParameter(13, "Hidden", Hidden);
        // The computed `active` value is passed here, not the raw `DependencyEnabled`, so script
        // sees the parent-based default too.
        __builder.AddComponentParameter(14, "Active", active);
        // Activity flags raised by the observer are delivered to the caller's `DependencyChanged`.
        __builder.AddComponentParameter(15, "Changed", EventCallback.Factory.Create<bool>(this, DependencyChanged));
        __builder.CloseComponent();
        __builder.AddMarkupContent(16, "\r\n    ");

        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", RowCssClass);

        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", GetResolvedLabelColumnCssClass());
        __builder.OpenElement(21, "label");
        __builder.AddAttribute(22, "class", GetResolvedLabelCssClass());
        // Ties the label to the input whose id is `EffectiveId`.
        __builder.AddAttribute(23, "for", EffectiveId);
        __builder.AddContent(24, TextoComponente);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n        ");

        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", GetResolvedInputColumnCssClass());
        __builder.OpenElement(28, "fieldset");
        __builder.AddAttribute(29, "class", "fs-dependency-fieldset");
        // A disabled fieldset disables every form control inside it, so an inactive field's
        // content cannot be edited or submitted.
        __builder.AddAttribute(30, "disabled", !active);
        __builder.AddContent(31, ChildContent);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
