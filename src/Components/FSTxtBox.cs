/*
 * Renders a single-line text input inside FSFieldLayout, preceded by an FSFormValidation that
 * receives the current value and an error computed from the required, length and pattern rules.
 * Every element id derives from the token resolved for ID_Componente. Input goes through
 * HandleInput, which ignores it while the dependency is inactive. Otherwise it applies the mask
 * resolved from Mascara, stores the result, marks the field touched and raises both change
 * callbacks. The touched flag drives the valid and invalid classes and the feedback text, and only
 * for required fields. Extra attributes pass through unless their names are ones this component
 * sets itself.
 */
using System.Linq.Expressions;
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components;

public class FSTxtBox : FSComponentBase
{
    [Inject]
    private IFSLocalizer Localizer { get; set; } = default!;

    /// <summary>
    /// Stays false until the first accepted input, so a required field is not shown as invalid on
    /// first render.
    /// </summary>
    private bool _touched;

    /// <summary>
    /// Names this component writes on the input; the comparer is case-insensitive, so "Class" or
    /// "ID" are filtered as well.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "name", "class", "type", "value", "data-toggle-ids",
        "placeholder", "maxlength", "pattern", "inputmode", "data-mask",
        "required", "aria-describedby", "data-val-required"
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Validation is given the field name "ValorComponente" and the error from
        // FormValidationError, and is told whether the dependency is active.
        __builder.OpenComponent<FSFormValidation>(0);
        __builder.AddComponentParameter(1, "Owner", this);
        __builder.AddComponentParameter(2, "FieldName", "ValorComponente");
        __builder.AddComponentParameter(3, "Expression", (LambdaExpression?)ValorComponenteExpression);
        __builder.AddComponentParameter(4, "Value", ValorComponente);
        __builder.AddComponentParameter(5, "Error", FormValidationError);
        __builder.AddComponentParameter(6, "Active", DependencyActive);
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\n\n");
        __builder.OpenComponent<FSFieldLayout>(8);
        __builder.AddComponentParameter(9, "DependencyToken", FieldDependencyToken);
        __builder.AddComponentParameter(10, "DependencyChildren", FieldDependencyChildren);
        __builder.AddComponentParameter(11, "DependencyValues", FieldDependencyValues);
        __builder.AddComponentParameter(12, "DependencyResponse", FieldDependencyResponse);
        __builder.AddComponentParameter(13, "DependencyEnabled", (bool?)DependencyActive);
        // A dependency change reaches SetDependencyActiveAsync, and the resulting DependencyActive
        // value decides whether HandleInput accepts typing.
        __builder.AddComponentParameter(14, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
        __builder.AddComponentParameter(15, "Id", InputId);
        __builder.AddComponentParameter(16, "ContainerId", ContainerId);
        __builder.AddComponentParameter(17, "IDComponentePai", IDComponentePai);
        __builder.AddComponentParameter(18, "TextoComponente", TextoComponente);
        __builder.AddComponentParameter(19, "Obrigatoria", Obrigatoria);
        __builder.AddComponentParameter(20, "ContainerCssClass", ContainerCssClass);
        __builder.AddComponentParameter(21, "RowCssClass", RowCssClass);
        __builder.AddComponentParameter(22, "LabelColumnCssClass", LabelColumnCssClass);
        __builder.AddComponentParameter(23, "InputColumnCssClass", InputColumnCssClass);
        __builder.AddComponentParameter(24, "LabelCssClass", LabelCssClass);
        __builder.AddComponentParameter(25, "PosicaoTitulo", PosicaoTitulo);
        __builder.AddComponentParameter(26, "Hidden", Hidden);
        __builder.AddComponentParameter(27, "HiddenStyle", HiddenStyle);
        __builder.AddAttribute(28, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(29, "input");
            __builder2.AddAttribute(30, "id", InputId);
            __builder2.AddAttribute(31, "name", InputId);
            __builder2.AddAttribute(32, "class", InputCssClass);
            __builder2.AddAttribute(33, "type", "text");
            __builder2.AddAttribute(34, "value", ValorComponente);
            __builder2.AddAttribute(35, "data-toggle-ids", ComponenteFilho);
            __builder2.AddAttribute(36, "placeholder", Placeholder);
            // MaximumLength is null when MaxLength is unset or not positive, and Blazor then omits
            // the attribute.
            __builder2.AddAttribute(37, "maxlength", MaximumLength);
            __builder2.AddAttribute(38, "pattern", Pattern);
            __builder2.AddAttribute(39, "inputmode", InputMode);
            __builder2.AddAttribute(40, "data-mask", ResolvedMask);
            __builder2.AddAttribute(41, "required", Obrigatoria);
            __builder2.AddAttribute(42, "lang", Localizer.Culture.Name);
            __builder2.AddAttribute(43, "aria-describedby", FeedbackReference);
            __builder2.AddAttribute(44, "data-val-required", RequiredAttribute);
            __builder2.AddAttribute(45, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
            // Added after the component's own attributes and already stripped of reserved names,
            // so callers cannot replace id, class, value and the like.
            __builder2.AddMultipleAttributes(46, SafeAdditionalAttributes);
            __builder2.CloseElement();
            // The feedback div exists only for required fields, which matches FeedbackReference
            // being set only then for aria-describedby.
            if (Obrigatoria)
            {
                __builder2.OpenElement(47, "div");
                __builder2.AddAttribute(48, "id", FeedbackId);
                __builder2.AddAttribute(49, "class", FeedbackCssClass);
                __builder2.AddContent(50, FeedbackText);
                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();
    }

    [Parameter] public Expression<Func<string>>? ValorComponenteExpression { get; set; }

    /// <summary>
    /// A required, blank value gives the required message first; otherwise FSFieldRules.Text checks
    /// the value against the raw MaxLength and Pattern, and a failure gives the localized invalid
    /// message with a built-in fallback.
    /// </summary>
    private string? FormValidationError => Obrigatoria && !HasValue
        ? Localizer["common.required"]
        : FSFieldRules.Text(ValorComponente, MaxLength, Pattern) ? null : Localizer.Get("common.invalid", "Valor inválido.");

    [Parameter] public int ID_Componente { get; set; }
    [Parameter] public int IDComponentePai { get; set; }
    [Parameter] public string? Opcoes { get; set; }
    [Parameter] public string? ComponenteFilho { get; set; }
    [Parameter] public string? ValorComponente { get; set; }
    [Parameter] public EventCallback<string?> ValorComponenteChanged { get; set; }
    [Parameter] public EventCallback<string?> OnClientChange { get; set; }
    [Parameter] public bool Obrigatoria { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public int? MaxLength { get; set; }
    [Parameter] public string? Pattern { get; set; }
    [Parameter] public string? InputMode { get; set; }
    [Parameter] public string? Mascara { get; set; }

    private string ComponentToken => ResolveComponentToken(ID_Componente);
    private string ContainerId => $"componente_{ComponentToken}";
    private string InputId => $"TB_{ComponentToken}";
    private string FeedbackId => $"{InputId}_Feedback";
    private string? FeedbackReference => Obrigatoria ? FeedbackId : null;
    private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;
    private int? MaximumLength => MaxLength > 0 ? MaxLength : null;
    private string? ResolvedMask => string.IsNullOrWhiteSpace(Mascara) ? null : ResolveMask(Mascara!);
    private bool HasValue => !string.IsNullOrWhiteSpace(ValorComponente);
    /// <summary>
    /// For example, a touched required field holding only spaces counts as empty and renders
    /// "form-control is-invalid"; a field that is not required always stays plain "form-control".
    /// </summary>
    private string InputCssClass => "form-control" + (_touched && Obrigatoria ? (HasValue ? " is-valid" : " is-invalid") : string.Empty);
    /// <summary>
    /// Before the first input this shows the invalid style with the required text, though the div
    /// only appears for required fields.
    /// </summary>
    private string FeedbackCssClass => _touched && HasValue ? "valid-feedback" : "invalid-feedback";
    private string FeedbackText => _touched && HasValue ? Localizer.Get("common.valid", "Valido.") : Localizer["common.required"];

    /// <summary>
    /// Rebuilt on every render; the result keeps case-insensitive keys so later lookups match the
    /// filter.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? SafeAdditionalAttributes =>
        AdditionalAttributes?
            .Where(attribute => !ReservedAttributes.Contains(attribute.Key))
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Names are normalized before matching, so "Zip_Code" becomes "zip-code" and maps to the
    /// postal pattern; an unknown name is returned trimmed and used as the mask itself.
    /// </summary>
    private static string ResolveMask(string mask) =>
        mask.Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-') switch
        {
            "telefone" or "phone" or "tel" or "celular" or "mobile" => "(00) 00000-0000",
            "tel-fixo" or "telefone-fixo" or "phone-fixed" or "fixo" => "(00) 0000-0000",
            "cpf" => "000.000.000-00",
            "cnpj" => "00.000.000/0000-00",
            "zip-code" or "cep" or "zipcode" or "postal-code" => "00000-000",
            _ => mask.Trim()
        };

    private async Task HandleInput(ChangeEventArgs args)
    {
        // While the dependency is inactive the typed text is neither stored nor reported, and the
        // field is not marked touched.
        if (!DependencyActive) return;
        _touched = true;
        // A null raw value becomes an empty string before masking; the parameter is set locally so
        // the next render shows the masked text without waiting for the parent.
        ValorComponente = FSGridText.ApplyMask(args.Value?.ToString() ?? "", ResolvedMask);
        // Captured once so both callbacks receive the same value even if the first callback leads
        // the parent to set ValorComponente again.
        var accepted = ValorComponente;
        await ValorComponenteChanged.InvokeAsync(accepted);
        await OnClientChange.InvokeAsync(accepted);
    }
}
