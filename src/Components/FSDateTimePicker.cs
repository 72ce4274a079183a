/*
 * Renders a text input for a date and time inside FSFormValidation and FSFieldLayout, and attaches
 * a JavaScript picker to it after the first render. It keeps two values: the raw text in
 * ValoresComponente and the parsed DateTime in ValorComponente. DisplayValue prefers the text, so
 * unparsable input stays visible and the validation error reports it. HandleChange, which acts
 * only while DependencyActive is true, stores the text, parses it with the picker's own formats
 * and raises three callbacks. DisposeAsync tears the picker down once and ignores a lost
 * JavaScript connection.
 */
using MIVEMEX.Core;
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Globalization;
using System.Linq.Expressions;

namespace MIVEMEX.Core.Components;

public class FSDateTimePicker : FSComponentBase, IAsyncDisposable
{
	/// <summary>
	/// False until HandleChange accepts a change, and never reset; it gates the valid and invalid
	/// CSS and the feedback text.
	/// </summary>
	private bool _touched;
	/// <summary>
	/// Makes DisposeAsync run its JavaScript teardown at most once.
	/// </summary>
	private bool _disposed;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<FSFormValidation>(0);
		builder.AddComponentParameter(1, "Owner", this);
		builder.AddComponentParameter(2, "FieldName", "ValorComponente");
		// Typing the variable as LambdaExpression lets ?? pick between two differently typed
		// expressions. The DateTime expression wins, and the string expression is the fallback.
		LambdaExpression? expression = ValorComponenteExpression;
		builder.AddComponentParameter(3, "Expression", expression ?? ValoresComponenteExpression);
		// Validation receives the displayed text, not the parsed DateTime.
		builder.AddComponentParameter(4, "Value", DisplayValue);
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
		builder.AddAttribute(28, "ChildContent", new RenderFragment(RenderInput));
		builder.CloseComponent();
	}

	private void RenderInput(RenderTreeBuilder builder)
	{
		builder.OpenElement(29, "div");
		builder.AddAttribute(30, "class", "input-group has-validation");
		builder.OpenElement(31, "input");
		builder.AddAttribute(32, "type", "text");
		builder.AddAttribute(33, "class", InputCssClass);
		builder.AddAttribute(34, "id", InputId);
		builder.AddAttribute(35, "name", InputId);
		builder.AddAttribute(36, "value", DisplayValue);
		builder.AddAttribute(37, "data-toggle-ids", ComponenteFilho);
		builder.AddAttribute(38, "placeholder", Placeholder);
		builder.AddAttribute(39, "required", Obrigatoria);
		builder.AddAttribute(40, "lang", Localizer.Culture.Name);
		builder.AddAttribute(41, "aria-describedby", FeedbackReference);
		builder.AddAttribute(42, "data-val-required", RequiredAttribute);
		builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
		builder.AddMultipleAttributes(44, AdditionalAttributes);
		builder.CloseElement();
		builder.AddMarkupContent(45, "\r\n        ");
		builder.AddMarkupContent(46, "<span class=\"input-group-text\"><i class=\"bi bi-clock-history\"></i></span>");
		if (Obrigatoria)
		{
			builder.OpenElement(47, "div");
			builder.AddAttribute(48, "id", FeedbackId);
			builder.AddAttribute(49, "class", FeedbackCssClass);
			builder.AddContent(50, FeedbackText);
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	[Parameter]
	public Expression<Func<DateTime?>>? ValorComponenteExpression { get; set; }

	[Parameter]
	public Expression<Func<string?>>? ValoresComponenteExpression { get; set; }

	/// <summary>
	/// A missing required value comes first. After that, any non-blank text that none of the
	/// formats parse, such as "abc", gives the invalid message.
	/// </summary>
	private string? FormValidationError => Obrigatoria && !HasValue
		? Localizer["common.required"]
		: HasValue && TryParse(DisplayValue) is null
			? Localizer.Get("common.invalid", "Valor inválido.")
			: null;

	[Parameter]
	public bool Obrigatoria { get; set; }

	[Parameter]
	public int IDComponentePai { get; set; }

	[Parameter]
	public string? ComponenteFilho { get; set; }

	[Parameter]
	public bool HabilitarHora { get; set; } = true;

	[Parameter]
	public string? ValoresComponente { get; set; }

	[Parameter]
	public EventCallback<string?> ValoresComponenteChanged { get; set; }

	[Parameter]
	public int IncrementoMinutos { get; set; } = 5;

	[Parameter]
	public bool UsarSegundos { get; set; }

	[Parameter]
	public string? Placeholder { get; set; }

	[Parameter]
	public DateTime? ValorComponente { get; set; }

	[Parameter]
	public EventCallback<DateTime?> ValorComponenteChanged { get; set; }

	[Parameter]
	public EventCallback<DateTime?> OnClientChange { get; set; }

	[Inject]
	private IFSLocalizer Localizer { get; set; } = default!;

	[Inject]
	private IJSRuntime JS { get; set; } = default!;

	private string ContainerId => $"componente_{EffectiveId}";

	private string InputId => $"dateTimeInput_{EffectiveId}";

	private string FeedbackId => $"{InputId}_Feedback";

	private string? FeedbackReference => Obrigatoria ? FeedbackId : null;

	private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;

	/// <summary>
	/// Maps the culture to one of three picker locales: exactly en-US, any Spanish culture to
	/// es-ES, and everything else to pt-BR.
	/// </summary>
	private string Locale => Localizer.Culture.Name.Equals("en-US", StringComparison.OrdinalIgnoreCase)
		? "en-US"
		: Localizer.Culture.TwoLetterISOLanguageName.Equals("es", StringComparison.OrdinalIgnoreCase) ? "es-ES" : "pt-BR";

	/// <summary>
	/// Only en-US is month-first; every other culture uses day-first.
	/// </summary>
	private string DateFormat => Localizer.Culture.Name.Equals("en-US", StringComparison.OrdinalIgnoreCase) ? "MM/dd/yyyy" : "dd/MM/yyyy";

	/// <summary>
	/// With time on and seconds off in a day-first culture, this gives "dd/MM/yyyy HH:mm". Adding
	/// seconds appends ":ss", and with time off it is just "dd/MM/yyyy".
	/// </summary>
	private string PickerFormat => HabilitarHora ? $"{DateFormat} HH:mm{(UsarSegundos ? ":ss" : "")}" : DateFormat;

	/// <summary>
	/// In every flag combination this produces the same string as PickerFormat.
	/// </summary>
	private string ParseFormat => HabilitarHora && UsarSegundos ? $"{DateFormat} HH:mm:ss" : PickerFormat;

	/// <summary>
	/// Typed text wins. Without it, the DateTime is formatted with ParseFormat in the localizer
	/// culture, and a null DateTime gives an empty string.
	/// </summary>
	private string DisplayValue => string.IsNullOrWhiteSpace(ValoresComponente)
		? ValorComponente?.ToString(ParseFormat, Localizer.Culture) ?? string.Empty
		: ValoresComponente!;

	/// <summary>
	/// Counts any non-blank text, so unparsable text still counts as a value for the required
	/// check.
	/// </summary>
	private bool HasValue => !string.IsNullOrWhiteSpace(DisplayValue);

	/// <summary>
	/// The state comes from FormValidationError, so unparsable text is marked invalid, not just
	/// missing text.
	/// </summary>
	private string InputCssClass => "form-control" + (_touched && Obrigatoria ? FormValidationError is null ? " is-valid" : " is-invalid" : string.Empty);

	private string FeedbackCssClass => _touched && FormValidationError is null ? "valid-feedback" : "invalid-feedback";

	/// <summary>
	/// Before a change, this shows the required message. Afterwards, it shows the current error, or
	/// the valid text if there is none.
	/// </summary>
	private string FeedbackText => !_touched ? Localizer["common.required"] : FormValidationError ?? Localizer.Get("common.valid", "Valido.");

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Runs only on the first render, so later parameter changes are not sent to the picker. An
		// increment of zero or less is sent as 1.
		if (firstRender)
			await JS.InvokeVoidAsync(
				"MIVEMEX_Core.dateTimeInitialize",
				InputId,
				Locale,
				PickerFormat,
				Math.Max(1, IncrementoMinutos),
				HabilitarHora,
				UsarSegundos,
				FSDatePickerLocalization.Messages(Localizer));
	}

	private async Task HandleChange(ChangeEventArgs args)
	{
		if (!DependencyActive) return;
		_touched = true;
		// The raw text is kept even when parsing fails, so the input still shows it;
		// ValorComponente then becomes null.
		ValoresComponente = args.Value?.ToString();
		ValorComponente = TryParse(ValoresComponente);
		// Captured so that all three callbacks get this change's values, even if an earlier
		// callback causes new parameters to be applied in between.
		var dependencyValue = ValoresComponente;
		var accepted = ValorComponente;
		await ValoresComponenteChanged.InvokeAsync(dependencyValue);
		await ValorComponenteChanged.InvokeAsync(accepted);
		await OnClientChange.InvokeAsync(accepted);
	}

	private DateTime? TryParse(string? value)
	{
		// The culture formats are tried first, then the ISO forms with a T separator. Matching is
		// exact apart from surrounding whitespace, and null or blank text yields null.
		var formats = new[] { ParseFormat, PickerFormat, "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd" };
		return DateTime.TryParseExact(value, formats, Localizer.Culture, DateTimeStyles.AllowWhiteSpaces, out var parsed) ? parsed : null;
	}

	public async ValueTask DisposeAsync()
	{
		if (_disposed) return;
		_disposed = true;
		// Exceptions for a disconnected circuit, or for JavaScript interop being unavailable, are
		// swallowed so disposal itself does not throw.
		try { await JS.InvokeVoidAsync("MIVEMEX_Core.dateTimeDispose", InputId); }
		catch (Microsoft.JSInterop.JSDisconnectedException) { }
		catch (InvalidOperationException) { }
	}
}
