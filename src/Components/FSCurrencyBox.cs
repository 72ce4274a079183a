/*
 * Renders a numeric input for a decimal amount with a suffix label, wrapped in a validation
 * component and a field layout. BuildRenderTree passes the current value and a computed error to
 * FSFormValidation, then passes the dependency settings and labels to FSFieldLayout, with
 * RenderInput as its child content. Edits arrive through HandleChange, which does nothing while
 * DependencyActive is false. Otherwise it sets the touched flag, parses the text and raises both
 * change callbacks. From then on, the touched flag switches the input and feedback CSS between
 * valid and invalid states.
 */
using MIVEMEX.Core;
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Globalization;
using System.Linq.Expressions;

namespace MIVEMEX.Core.Components;

public class FSCurrencyBox : FSComponentBase
{
	/// <summary>
	/// Stays false until the first change that HandleChange accepts, and nothing resets it. Until
	/// then, the input gets no is-valid or is-invalid class and the feedback uses invalid-feedback.
	/// </summary>
	private bool _touched;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<FSFormValidation>(0);
		builder.AddComponentParameter(1, "Owner", this);
		builder.AddComponentParameter(2, "FieldName", "ValorComponente");
		builder.AddComponentParameter(3, "Expression", ValorComponenteExpression);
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
		builder.AddComponentParameter(13, "DependencyEnabled", DependencyActive);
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
		// The input markup is passed as a RenderFragment delegate, so the layout renders it inside
		// its own body.
		builder.AddAttribute(28, "ChildContent", new RenderFragment(RenderInput));
		builder.CloseComponent();
	}

	private void RenderInput(RenderTreeBuilder builder)
	{
		builder.OpenElement(29, "div");
		builder.AddAttribute(30, "class", "input-group");
		builder.OpenElement(31, "input");
		builder.AddAttribute(32, "type", "number");
		builder.AddAttribute(33, "class", InputCssClass);
		builder.AddAttribute(34, "id", InputId);
		builder.AddAttribute(35, "name", InputId);
		// Number inputs expect a dot as the decimal separator, so every numeric attribute is
		// written in invariant culture; 1234.5 renders as "1234.5" even under a comma culture.
		builder.AddAttribute(36, "value", InvariantValue);
		builder.AddAttribute(37, "data-toggle-ids", ComponenteFilho);
		builder.AddAttribute(38, "placeholder", Placeholder);
		builder.AddAttribute(39, "inputmode", InputMode);
		builder.AddAttribute(40, "min", InvariantMinimum);
		builder.AddAttribute(41, "max", InvariantMaximum);
		builder.AddAttribute(42, "step", InvariantStep);
		builder.AddAttribute(43, "required", Obrigatoria);
		builder.AddAttribute(44, "lang", Localizer.Culture.Name);
		builder.AddAttribute(45, "aria-describedby", FeedbackReference);
		builder.AddAttribute(46, "data-val-required", RequiredAttribute);
		builder.AddAttribute(47, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
		builder.AddMultipleAttributes(48, AdditionalAttributes);
		builder.CloseElement();
		builder.AddMarkupContent(49, "\r\n        ");
		builder.OpenElement(50, "span");
		builder.AddAttribute(51, "class", "input-group-text");
		builder.AddContent(52, ResolvedSuffix);
		builder.CloseElement();
		// The feedback div exists only for required fields, and FeedbackReference is null
		// otherwise, so aria-describedby never points at an element that was not rendered.
		if (Obrigatoria)
		{
			builder.OpenElement(53, "div");
			builder.AddAttribute(54, "id", FeedbackId);
			builder.AddAttribute(55, "class", FeedbackCssClass);
			builder.AddContent(56, FeedbackText);
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	[Parameter]
	public Expression<Func<decimal?>>? ValorComponenteExpression { get; set; }

	/// <summary>
	/// A missing required value takes precedence over the range check, and a bound is checked only
	/// when it is set. For example, with Minimo 10 and a value of 5, the result is the invalid
	/// message; with no value and not required, the result is null.
	/// </summary>
	private string? FormValidationError => Obrigatoria && !HasValue
		? Localizer["common.required"]
		: ValorComponente is not null && ((Minimo is not null && ValorComponente < Minimo) || (Maximo is not null && ValorComponente > Maximo))
			? Localizer.Get("common.invalid", "Valor inválido.")
			: null;

	[Parameter]
	public int ID_Componente { get; set; }

	[Parameter]
	public bool Obrigatoria { get; set; }

	[Parameter]
	public int IDComponentePai { get; set; }

	[Parameter]
	public string? ComponenteFilho { get; set; }

	[Parameter]
	public decimal? ValorComponente { get; set; }

	[Parameter]
	public EventCallback<decimal?> ValorComponenteChanged { get; set; }

	[Parameter]
	public EventCallback<decimal?> OnClientChange { get; set; }

	[Inject]
	private IFSLocalizer Localizer { get; set; } = default!;

	[Parameter]
	public string? Placeholder { get; set; }

	[Parameter]
	public decimal? Minimo { get; set; }

	[Parameter]
	public decimal? Maximo { get; set; }

	[Parameter]
	public decimal Passo { get; set; } = 0.01m;

	[Parameter]
	public bool PermitirDecimal { get; set; } = true;

	[Parameter]
	public string? Sufixo { get; set; }

	[Parameter]
	public string? Simbolo { get; set; }

	[Parameter]
	public string InputMode { get; set; } = "decimal";

	/// <summary>
	/// ContainerId, InputId and FeedbackId all derive from this token, so with a token t the input
	/// is NB_t and its feedback is NB_t_Feedback.
	/// </summary>
	private string ComponentToken => ResolveComponentToken(ID_Componente);

	private string ContainerId => $"componente_{ComponentToken}";

	private string InputId => $"NB_{ComponentToken}";

	private string FeedbackId => $"{InputId}_Feedback";

	private string? FeedbackReference => Obrigatoria ? FeedbackId : null;

	private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;

	/// <summary>
	/// The suffix is chosen in this order: Sufixo, then Simbolo, then the localized currency
	/// symbol. Whitespace-only text counts as absent.
	/// </summary>
	private string ResolvedSuffix => string.IsNullOrWhiteSpace(Sufixo) ? string.IsNullOrWhiteSpace(Simbolo) ? Localizer["common.currencySymbol"] : Simbolo! : Sufixo!;

	private string? InvariantValue => ValorComponente?.ToString(CultureInfo.InvariantCulture);

	private string? InvariantMinimum => Minimo?.ToString(CultureInfo.InvariantCulture);

	private string? InvariantMaximum => Maximo?.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// When decimals are not allowed, the step is truncated and raised to at least 1. The default
	/// 0.01 becomes 1, and 2.7 becomes 2.
	/// </summary>
	private string InvariantStep => (PermitirDecimal ? Passo : Math.Max(1m, decimal.Truncate(Passo))).ToString(CultureInfo.InvariantCulture);

	private bool HasValue => ValorComponente.HasValue;

	/// <summary>
	/// Only required fields get a state class, and only after a change. Validity here means a value
	/// is present; the range is not considered.
	/// </summary>
	private string InputCssClass => "form-control" + (_touched && Obrigatoria ? HasValue ? " is-valid" : " is-invalid" : string.Empty);

	private string FeedbackCssClass => _touched && HasValue ? "valid-feedback" : "invalid-feedback";

	/// <summary>
	/// Shows the required message until a change leaves a value, then shows the localized valid
	/// text.
	/// </summary>
	private string FeedbackText => _touched && HasValue ? Localizer.Get("common.valid", "Valido.") : Localizer["common.required"];

	private async Task HandleChange(ChangeEventArgs args)
	{
		// While the dependency is inactive, the change is dropped and neither the value nor the
		// touched state moves.
		if (!DependencyActive) return;
		_touched = true;
		var text = args.Value?.ToString();
		decimal parsed;
		// Tries invariant culture first, then the localizer culture. When decimals are off, the
		// result is truncated toward zero, so 3.9 becomes 3 and -3.9 becomes -3. Text that neither
		// culture parses yields null, which clears the value.
		decimal? value = decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)
			|| decimal.TryParse(text, NumberStyles.Number, Localizer.Culture, out parsed)
				? PermitirDecimal ? parsed : decimal.Truncate(parsed)
				: null;
		// Stored locally so the next render shows the parsed value. The binding callback then runs
		// before OnClientChange.
		ValorComponente = value;
		await ValorComponenteChanged.InvokeAsync(value);
		await OnClientChange.InvokeAsync(value);
	}
}
