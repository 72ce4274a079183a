/*
 * Renders a multi-line text field inside the shared field layout and reports its value and error
 * to form validation. Each render first emits an FSFormValidation child with the current value,
 * error and dependency state, then an FSFieldLayout whose child content is the textarea plus, for
 * required fields, a feedback div. Typing goes through HandleInput, which stores the value and
 * raises ValorComponenteChanged and then OnClientChange. The touched flag set there turns on the
 * valid/invalid styling, so a required field shows no error look before its first input.
 */
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MIVEMEX.Core.Components;

public class FSTextArea : FSComponentBase
{
    [Parameter]
    public int Linhas { get; set; } = 4;
    [Inject] private IFSLocalizer Localizer { get; set; } = default!;

    /// <summary>
    /// Set to true only in HandleInput and never cleared in this class, so once the user has typed,
    /// the validation styling stays on.
    /// </summary>
    private bool _touched;

    /// <summary>Expressão do valor, repassada à validação do formulário.</summary>
    [Parameter] public System.Linq.Expressions.Expression<Func<string>>? ValorComponenteExpression { get; set; }

    /// <summary>Mensagem de erro repassada à validação do formulário.</summary>
    private string? FormValidationError => Obrigatoria && !HasValue
        ? Localizer["common.required"]
        : FSFieldRules.Text(ValorComponente, MaxLength, null) ? null : Localizer.Get("common.invalid", "Valor inválido.");

    [Parameter] public int ID_Componente { get; set; }
    [Parameter] public int IDComponentePai { get; set; }
    [Parameter] public string? ComponenteFilho { get; set; }
    [Parameter] public string? ValorComponente { get; set; }
    [Parameter] public EventCallback<string?> ValorComponenteChanged { get; set; }
    [Parameter] public EventCallback<string?> OnClientChange { get; set; }
    [Parameter] public bool Obrigatoria { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public int? MaxLength { get; set; }

    private string ComponentToken => ResolveComponentToken(ID_Componente);
    private string ContainerId => $"componente_{ComponentToken}";
    private string InputId => $"TA_{ComponentToken}";
    private string FeedbackId => $"{InputId}_Feedback";
    private string? FeedbackReference => Obrigatoria ? FeedbackId : null;
    private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;
    /// <summary>
    /// Zero or negative limits become null, and Blazor omits a null attribute, so MaxLength 0
    /// renders no maxlength at all.
    /// </summary>
    private int? MaximumLength => MaxLength is > 0 ? MaxLength : null;
    /// <summary>
    /// Whitespace-only text such as "   " counts as no value, both for required checks and for the
    /// valid/invalid classes.
    /// </summary>
    private bool HasValue => !string.IsNullOrWhiteSpace(ValorComponente);

    /// <summary>
    /// Classes are added only when the field is touched and required. For example, touched,
    /// required and "abc" gives "form-control is-valid", while an untouched field stays
    /// "form-control".
    /// </summary>
    private string InputCssClass =>
        "form-control" + (_touched && Obrigatoria ? (HasValue ? " is-valid" : " is-invalid") : string.Empty);

    private string FeedbackCssClass => _touched && HasValue ? "valid-feedback" : "invalid-feedback";

    /// <summary>
    /// Before the first input the required message is shown, paired with the invalid-feedback
    /// class.
    /// </summary>
    private string FeedbackText => _touched && HasValue
        ? Localizer.Get("common.valid", "Valido.")
        : Localizer["common.required"];

    /// <summary>
    /// These are attributes the component sets itself. Caller attributes with these names, in any
    /// letter case, are filtered out by SafeAdditionalAttributes so they cannot replace the id,
    /// classes or validation markers.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id","name","class","rows","placeholder","maxlength",
        "required","aria-describedby","data-val-required","data-toggle-ids"
    };

    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes =>
        AdditionalAttributes?.Where(attribute => !ReservedAttributes.Contains(attribute.Key))
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The validation child is rendered before the layout so that it receives the same value
        // and error that the textarea below displays.
        builder.OpenComponent<FSFormValidation>(0);
        builder.AddComponentParameter(1, "Owner", this);
        builder.AddComponentParameter(2, "FieldName", "ValorComponente");
        builder.AddComponentParameter(3, "Expression", ValorComponenteExpression);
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
        builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(29, "textarea");
            content.AddAttribute(30, "id", InputId);
            content.AddAttribute(31, "name", InputId);
            content.AddAttribute(32, "class", InputCssClass);
            // The row count never drops below 2: Linhas 1 or 0 renders rows="2", and the default 4
            // stays 4.
            content.AddAttribute(33, "rows", Math.Max(2, Linhas));
            content.AddAttribute(34, "placeholder", Placeholder);
            content.AddAttribute(35, "maxlength", MaximumLength);
            content.AddAttribute(36, "data-toggle-ids", ComponenteFilho);
            // When the field is optional, Blazor drops the false boolean, so no required attribute
            // appears.
            content.AddAttribute(37, "required", Obrigatoria);
            content.AddAttribute(38, "lang", Localizer.Culture.Name);
            content.AddAttribute(39, "aria-describedby", FeedbackReference);
            content.AddAttribute(40, "data-val-required", RequiredAttribute);
            // Bound to oninput, not onchange, so HandleInput runs on every keystroke.
            content.AddAttribute(41, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInput));
            content.AddMultipleAttributes(42, SafeAdditionalAttributes);
            // Because value is added after the caller's attributes, it takes precedence over any
            // caller-supplied "value".
            content.AddAttribute(43, "value", ValorComponente);
            content.CloseElement();
            // The feedback div exists only for required fields, matching FeedbackReference, which
            // points aria-describedby at it only in that case.
            if (Obrigatoria)
            {
                content.OpenElement(44, "div");
                content.AddAttribute(45, "id", FeedbackId);
                content.AddAttribute(46, "class", FeedbackCssClass);
                content.AddContent(47, FeedbackText);
                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    private async Task HandleInput(ChangeEventArgs args)
    {
        // While the dependency is inactive, input is ignored: the field is not marked touched, no
        // value is stored and no callback fires.
        if (!DependencyActive) return;
        _touched = true;
        ValorComponente = args.Value?.ToString();
        // The typed value is kept in a local so that both callbacks receive it, even if the first
        // callback leads the parent to reset ValorComponente.
        var accepted = ValorComponente;
        await ValorComponenteChanged.InvokeAsync(accepted);
        await OnClientChange.InvokeAsync(accepted);
    }
}
