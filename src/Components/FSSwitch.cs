/*
 * Renders a required-aware Bootstrap checkbox switch inside a shared field layout for Blazor
 * forms. BuildRenderTree first registers the current value and any required-field error with
 * FSFormValidation, then renders FSFieldLayout, whose child content is the switch markup from
 * BuildSwitchContent. Both receive DependencyActive, and the layout can change it back through
 * SetDependencyActiveAsync. HandleChange ignores input while that dependency is inactive;
 * otherwise it stores the new value and raises ValorComponenteChanged and then OnClientChange.
 */
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MIVEMEX.Core.Components;

public class FSSwitch : FSComponentBase
{
    [Inject]
    private IFSLocalizer Localizer { get; set; } = null!;

    [Parameter]
    public Expression<Func<bool>>? ValorComponenteExpression { get; set; }

    /// <summary>
    /// A required switch is invalid only while it is off; an optional switch never reports an error
    /// here.
    /// </summary>
    private string? FormValidationError
        => Obrigatoria && !ValorComponente
            ? Localizer["common.required"]
            : null;

    [Parameter]
    public string TextoLigado { get; set; } = "Sim";

    [Parameter]
    public string TextoDesligado { get; set; } = "Nao";

    [Parameter]
    public int ID_Componente { get; set; }

    [Parameter]
    public int IDComponentePai { get; set; }

    [Parameter]
    public string ComponenteFilho { get; set; }

    [Parameter]
    public bool ValorComponente { get; set; }

    [Parameter]
    public EventCallback<bool> ValorComponenteChanged { get; set; }

    [Parameter]
    public EventCallback<bool> OnClientChange { get; set; }

    [Parameter]
    public bool Obrigatoria { get; set; }

    /// <summary>
    /// The element ids all derive from one token, so if the token were "7" the ids would be
    /// "componente_7", "SW_7" and "SW_7_Feedback".
    /// </summary>
    private string ComponentToken => ResolveComponentToken(ID_Componente);
    private string ContainerId => "componente_" + ComponentToken;
    private string InputId => "SW_" + ComponentToken;
    private string FeedbackId => InputId + "_Feedback";
    /// <summary>
    /// Points aria-describedby at the feedback div only when that div is rendered, which happens
    /// only for required switches; Blazor omits the attribute when the value is null.
    /// </summary>
    private string? FeedbackReference => Obrigatoria ? FeedbackId : null;
    private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;
    /// <summary>
    /// Required and on gives " is-valid", required and off gives " is-invalid", and an optional
    /// switch gets no state class.
    /// </summary>
    private string InputCssClass => $"form-check-input{(Obrigatoria ? ValorComponente ? " is-valid" : " is-invalid" : string.Empty)}";
    private string FeedbackCssClass => ValorComponente ? "valid-feedback" : "invalid-feedback";
    private string FeedbackText => ValorComponente ? Localizer.Get("common.valid", "Valido.") : Localizer["common.required"];
    /// <summary>
    /// Lists the attributes the component sets on the input itself, compared case-insensitively, so
    /// caller-supplied attributes cannot replace them.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "name",
        "value",
        "class",
        "type",
        "role",
        "checked",
        "required",
        "aria-describedby",
        "data-val-required",
        "data-toggle-ids"
    };

    /// <summary>
    /// Drops reserved keys from the caller's attributes and yields null when none were given. The
    /// input's other attributes are added before these, so filtering keeps the component's own
    /// values.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? SafeAdditionalAttributes
        => AdditionalAttributes?.Where(attribute => !ReservedAttributes.Contains(attribute.Key)).ToDictionary(
            attribute => attribute.Key,
            attribute => attribute.Value,
            StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Validation is registered before the layout, with the same value and error the switch
        // displays.
        builder.OpenComponent<FSFormValidation>(0);
        builder.AddComponentParameter(1, "Owner", this);
        builder.AddComponentParameter(2, "FieldName", "ValorComponente");
        builder.AddComponentParameter(3, "Expression", (LambdaExpression?)ValorComponenteExpression);
        builder.AddComponentParameter(4, "Value", ValorComponente);
        builder.AddComponentParameter(5, "Error", FormValidationError);
        builder.AddComponentParameter(6, "Active", DependencyActive);
        builder.CloseComponent();

        builder.OpenComponent<FSFieldLayout>(8);
        builder.AddComponentParameter(9, "DependencyToken", FieldDependencyToken);
        builder.AddComponentParameter(10, "DependencyChildren", FieldDependencyChildren);
        builder.AddComponentParameter(11, "DependencyValues", FieldDependencyValues);
        builder.AddComponentParameter(12, "DependencyResponse", FieldDependencyResponse);
        builder.AddComponentParameter(13, "DependencyEnabled", (bool?)DependencyActive);
        // Lets the layout report dependency changes, which update DependencyActive and so gate
        // HandleChange.
        builder.AddComponentParameter(14, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
        builder.AddComponentParameter(15, "Id", InputId);
        builder.AddComponentParameter(16, "ContainerId", ContainerId);
        builder.AddComponentParameter(17, "IDComponentePai", IDComponentePai);
        builder.AddComponentParameter(18, "TextoComponente", TextoComponente);
        builder.AddComponentParameter(19, "Obrigatoria", Obrigatoria);
        builder.AddComponentParameter(20, "ContainerCssClass", ContainerCssClass);
        builder.AddComponentParameter(21, "RowCssClass", RowCssClass);
        builder.AddComponentParameter(22, "LabelColumnCssClass", LabelColumnCssClass);
        builder.AddComponentParameter(23, "InputColumnCssClass", InputColumnCssClass);
        builder.AddComponentParameter(24, "LabelCssClass", LabelCssClass);
        builder.AddComponentParameter(25, "PosicaoTitulo", PosicaoTitulo);
        builder.AddComponentParameter(26, "Hidden", Hidden);
        builder.AddComponentParameter(27, "HiddenStyle", HiddenStyle);
        // The switch markup is supplied as a method group, so it is built with the current state
        // each time the layout renders its child content.
        builder.AddAttribute(28, "ChildContent", (RenderFragment)BuildSwitchContent);
        builder.CloseComponent();
    }

    private void BuildSwitchContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "form-check form-switch");

        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "id", InputId);
        builder.AddAttribute(33, "name", InputId);
        builder.AddAttribute(34, "value", "true");
        builder.AddAttribute(35, "class", InputCssClass);
        builder.AddAttribute(36, "type", "checkbox");
        builder.AddAttribute(37, "role", "switch");
        // Blazor writes a boolean attribute only when it is true, so an off switch carries no
        // checked attribute.
        builder.AddAttribute(38, "checked", ValorComponente);
        builder.AddAttribute(39, "data-toggle-ids", ComponenteFilho);
        builder.AddAttribute(40, "required", Obrigatoria);
        builder.AddAttribute(41, "aria-describedby", FeedbackReference);
        builder.AddAttribute(42, "data-val-required", RequiredAttribute);
        builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
        builder.AddMultipleAttributes(44, SafeAdditionalAttributes);
        builder.CloseElement();

        builder.OpenElement(46, "label");
        builder.AddAttribute(47, "class", "form-check-label");
        builder.AddAttribute(48, "for", InputId);
        // The defaults "Sim" and "Nao" are swapped for localized texts, while any custom text is
        // shown exactly as given.
        builder.AddContent(49, ValorComponente
            ? (TextoLigado == "Sim" ? Localizer["switch.on"] : TextoLigado)
            : (TextoDesligado == "Nao" ? Localizer["switch.off"] : TextoDesligado));
        builder.CloseElement();

        // Feedback text appears only for required switches, matching the aria-describedby
        // reference.
        if (Obrigatoria)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "id", FeedbackId);
            builder.AddAttribute(52, "class", FeedbackCssClass);
            builder.AddContent(53, FeedbackText);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task HandleChange(ChangeEventArgs args)
    {
        // While the dependency is inactive, the value stays unchanged and neither callback fires.
        if (!DependencyActive)
        {
            return;
        }

        // A bool is used as is; otherwise the text is parsed, so "True" gives true, while null or
        // unparseable text gives false.
        ValorComponente = args.Value is bool boolValue
            ? boolValue
            : bool.TryParse(args.Value?.ToString(), out var parsed) && parsed;

        // Captures the value once so both callbacks receive the same value even if the first one
        // re-renders the component with a new parameter.
        var accepted = ValorComponente;
        await ValorComponenteChanged.InvokeAsync(accepted);
        await OnClientChange.InvokeAsync(accepted);
    }
}
