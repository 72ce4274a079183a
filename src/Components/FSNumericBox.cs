/*
 * Renders a numeric input inside a field layout, next to a form-validation component that receives
 * the current value and an error message. The value comes in through ValorComponente and is
 * written to the input as an invariant-culture string, truncated to an integer unless
 * PermitirDecimal is set. It goes back out through HandleChange, which parses the browser text,
 * stores it, then raises ValorComponenteChanged and OnClientChange. The _touched flag is set by
 * the first accepted change and moves the required-field styling and feedback text from a neutral
 * state to valid or invalid. Caller attributes pass through to the input, except those the
 * component sets itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components
{
    public class FSNumericBox : FSComponentBase
    {
        private bool _touched;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The validation component gets FormValidationError, which is recomputed on every
            // render, so the reported error follows the latest ValorComponente.
            builder.OpenComponent<FSFormValidation>(0);
            builder.AddComponentParameter(1, "Owner", this);
            builder.AddComponentParameter(2, "FieldName", "ValorComponente");
            builder.AddComponentParameter(3, "Expression", (LambdaExpression?)ValorComponenteExpression);
            builder.AddComponentParameter(4, "Value", ValorComponente);
            builder.AddComponentParameter(5, "Error", FormValidationError);
            builder.AddComponentParameter(6, "Active", DependencyActive);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\r\n\r\n");
            builder.OpenComponent<FSFieldLayout>(8);
            builder.AddComponentParameter(9, "DependencyToken", FieldDependencyToken);
            builder.AddComponentParameter(10, "DependencyChildren", FieldDependencyChildren);
            builder.AddComponentParameter(11, "DependencyValues", FieldDependencyValues);
            builder.AddComponentParameter(12, "DependencyResponse", FieldDependencyResponse);
            builder.AddComponentParameter(13, "DependencyEnabled", (bool?)DependencyActive);
            // Dependency toggles raised by the layout come back through SetDependencyActiveAsync.
            // While DependencyActive is false, HandleChange ignores input.
            builder.AddComponentParameter(14, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
            builder.AddComponentParameter(15, "Id", InputId);
            builder.AddComponentParameter(16, "ContainerId", ContainerId);
            builder.AddComponentParameter(17, "TextoComponente", TextoComponente);
            builder.AddComponentParameter(18, "Obrigatoria", Obrigatoria);
            builder.AddComponentParameter(19, "IDComponentePai", IDComponentePai);
            builder.AddComponentParameter(20, "ContainerCssClass", ContainerCssClass);
            builder.AddComponentParameter(21, "RowCssClass", RowCssClass);
            builder.AddComponentParameter(22, "LabelColumnCssClass", LabelColumnCssClass);
            builder.AddComponentParameter(23, "InputColumnCssClass", InputColumnCssClass);
            builder.AddComponentParameter(24, "LabelCssClass", LabelCssClass);
            builder.AddComponentParameter(25, "PosicaoTitulo", PosicaoTitulo);
            builder.AddComponentParameter(26, "Hidden", Hidden);
            builder.AddComponentParameter(27, "HiddenStyle", HiddenStyle);
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
            {
                // Only a non-blank suffix wraps the input in an input-group. A whitespace-only
                // Sufixo renders the bare input.
                if (HasSuffix)
                {
                    content.OpenElement(29, "div");
                    content.AddAttribute(30, "class", "input-group");
                    content.AddContent(31, NumericInput);
                    content.AddMarkupContent(32, "\r\n            ");
                    content.OpenElement(33, "span");
                    content.AddAttribute(34, "class", "input-group-text");
                    content.AddContent(35, Sufixo);
                    content.CloseElement();
                    content.CloseElement();
                }
                else
                {
                    content.AddContent(36, NumericInput);
                }

                // The feedback div exists only for required fields. This matches
                // FeedbackReference, which points aria-describedby at this id only in that case.
                if (Obrigatoria)
                {
                    content.OpenElement(37, "div");
                    content.AddAttribute(38, "id", FeedbackId);
                    content.AddAttribute(39, "class", FeedbackCssClass);
                    content.AddContent(40, FeedbackText);
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        [Parameter] public System.Linq.Expressions.Expression<System.Func<decimal?>>? ValorComponenteExpression { get; set; }

        private string? FormValidationError
        {
            get
            {
                // The required check runs first, so an empty required field reports the required
                // message and never the range message.
                if (Obrigatoria && !HasValue)
                {
                    return Localizer["common.required"];
                }

                // Lifted comparisons with a null bound are false, so a missing Minimo or Maximo
                // never fails. With Minimo 1 and Maximo null, 0 is invalid and 500 passes. A null
                // value skips the range check.
                if (ValorComponente.HasValue && (ValorComponente < Minimo || ValorComponente > Maximo))
                {
                    return Localizer.Get("common.invalid", "Valor inválido.");
                }

                return null;
            }
        }

        [Parameter] public int ID_Componente { get; set; }
        [Parameter] public bool Obrigatoria { get; set; }
        [Parameter] public int IDComponentePai { get; set; }
        [Parameter] public string ComponenteFilho { get; set; }
        [Parameter] public decimal? ValorComponente { get; set; }
        [Parameter] public EventCallback<decimal?> ValorComponenteChanged { get; set; }
        [Parameter] public EventCallback<decimal?> OnClientChange { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public decimal? Minimo { get; set; }
        [Parameter] public decimal? Maximo { get; set; }
        /// <summary>
        /// Passo defaults to 1, which gives the browser whole-number steps.
        /// </summary>
        [Parameter] public decimal Passo { get; set; } = 1m;
        [Parameter] public bool PermitirDecimal { get; set; }
        [Parameter] public string? Sufixo { get; set; }
        [Parameter] public string? InputMode { get; set; }
        [Inject] private IFSLocalizer Localizer { get; set; } = default!;

        /// <summary>
        /// The container, input and feedback ids share one token. For a token T they are
        /// "componente_T", "NB_T" and "NB_T_Feedback".
        /// </summary>
        private string ComponentToken => ResolveComponentToken(ID_Componente);
        private string ContainerId => $"componente_{ComponentToken}";
        private string InputId => $"NB_{ComponentToken}";
        private string FeedbackId => $"{InputId}_Feedback";
        private string FeedbackReference => Obrigatoria ? FeedbackId : null;
        private string RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;
        private bool HasSuffix => !string.IsNullOrWhiteSpace(Sufixo);
        private bool HasValue => ValorComponente.HasValue;

        private string InvariantValue => Normalize(ValorComponente);
        private string InvariantMinimum => Normalize(Minimo);
        private string InvariantMaximum => Normalize(Maximo);
        /// <summary>
        /// Passo goes through the same truncation as the value. Without PermitirDecimal, a Passo of
        /// 2.5 is rendered as step "2".
        /// </summary>
        private string InvariantStep => Normalize(Passo) ?? "1";

        /// <summary>
        /// Optional fields, and required fields before the first change, get only form-control.
        /// After a change, a required field gets is-valid when it holds a value and is-invalid
        /// otherwise.
        /// </summary>
        private string InputCssClass => "form-control" + (_touched && Obrigatoria
            ? HasValue ? " is-valid" : " is-invalid"
            : string.Empty);

        /// <summary>
        /// Until the field is touched and holds a value, the feedback keeps the invalid class and
        /// the required text. After that it switches to the valid class and text.
        /// </summary>
        private string FeedbackCssClass => !_touched || !HasValue ? "invalid-feedback" : "valid-feedback";

        private string FeedbackText => !_touched || !HasValue
            ? Localizer["common.required"]
            : Localizer.Get("common.valid", "Valido.");

        /// <summary>
        /// Reserved names are matched case-insensitively, so keys such as "ID" or "Class" are
        /// dropped as well. A null AdditionalAttributes yields null, and nothing extra is added.
        /// </summary>
        private IReadOnlyDictionary<string, object?>? SafeAdditionalAttributes =>
            AdditionalAttributes?
                .Where(attribute => !ReservedAttributes.Contains(attribute.Key))
                .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These are the attributes NumericInput sets itself. Filtering them out keeps a caller
        /// from overriding the id, value, bounds or validation wiring.
        /// </summary>
        private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase)
        {
            "id", "name", "class", "type", "value", "min", "max", "step", "required", "aria-describedby", "data-val-required"
        };

        private RenderFragment NumericInput => builder =>
        {
            // In Blazor, attributes whose value is null, such as an empty placeholder or bound,
            // are left out of the markup. A false required is left out too.
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "number");
            builder.AddAttribute(43, "class", InputCssClass);
            builder.AddAttribute(44, "id", InputId);
            builder.AddAttribute(45, "name", InputId);
            builder.AddAttribute(46, "value", InvariantValue);
            builder.AddAttribute(47, "data-toggle-ids", ComponenteFilho);
            builder.AddAttribute(48, "placeholder", Placeholder);
            builder.AddAttribute(49, "inputmode", InputMode);
            builder.AddAttribute(50, "min", InvariantMinimum);
            builder.AddAttribute(51, "max", InvariantMaximum);
            builder.AddAttribute(52, "step", InvariantStep);
            builder.AddAttribute(53, "required", Obrigatoria);
            // The lang attribute takes the localizer's culture name, so it matches the culture
            // HandleChange tries as its second parse.
            builder.AddAttribute(54, "lang", Localizer.Culture.Name);
            builder.AddAttribute(55, "aria-describedby", FeedbackReference);
            builder.AddAttribute(56, "data-val-required", RequiredAttribute);
            builder.AddAttribute(57, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
            // Extra attributes are added last. Because reserved names were already removed, they
            // can only add to the input.
            builder.AddMultipleAttributes(58, SafeAdditionalAttributes);
            builder.CloseElement();
        };

        /// <summary>
        /// Null stays null, so the attribute is omitted. Otherwise the decimal is written in
        /// invariant culture, truncated unless PermitirDecimal is set. For example, 12.7 becomes
        /// "12" without decimals and "12.7" with them.
        /// </summary>
        private string Normalize(decimal? value)
        {
            if (!value.HasValue)
            {
                return null;
            }

            return (PermitirDecimal ? value.Value : decimal.Truncate(value.Value)).ToString(CultureInfo.InvariantCulture);
        }

        private async Task HandleChange(ChangeEventArgs args)
        {
            // Changes made while the dependency is inactive are dropped. They neither mark the
            // field touched nor notify the parent.
            if (!DependencyActive)
            {
                return;
            }

            _touched = true;
            var text = args.Value?.ToString();
            // The invariant culture is tried before the localizer culture, and NumberStyles.Any
            // allows group separators. So "1,5" is read by the first pass as 15. Text that neither
            // culture parses, including empty input, yields null and clears the value.
            decimal? value = decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var converted)
                || decimal.TryParse(text, NumberStyles.Any, Localizer.Culture, out converted)
                    ? PermitirDecimal ? converted : decimal.Truncate(converted)
                    : null;

            // The value is stored locally before the callbacks run, so the next render shows it
            // even when the parent does not bind ValorComponente back.
            ValorComponente = value;
            await ValorComponenteChanged.InvokeAsync(value);
            // OnClientChange runs only after ValorComponenteChanged has completed, and it receives
            // the same parsed value.
            await OnClientChange.InvokeAsync(value);
        }
    }
}
