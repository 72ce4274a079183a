/*
 * Provides a text-input date field that binds two ways at once: as a DateOnly? and as the raw
 * typed text. It renders a form-validation child that is fed the shown text and an error, and a
 * dependency observer. Label, input, calendar icon and optional feedback sit inside a fieldset
 * that is disabled while the dependency is inactive. After the first render a JS initializer
 * receives the input id, locale, format and localized messages, and DisposeAsync calls the
 * matching JS teardown only if that succeeded. An input change parses the text, updates both
 * values and raises three callbacks in a fixed order.
 */
using System.Globalization;
using System.Linq.Expressions;
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components
{
    public class FSCalendario : FSComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Set on the first accepted change and never cleared. Until then, no valid/invalid styling
        /// appears and the feedback shows the required hint.
        /// </summary>
        private bool _touched;
        private bool _disposed;
        /// <summary>
        /// Set only after the JS initializer returns, so a failed initialization also skips the JS
        /// dispose call.
        /// </summary>
        private bool _clientInitialized;


        [Parameter]
        public Expression<Func<DateOnly?>>? ValorComponenteExpression { get; set; }

        [Parameter]
        public Expression<Func<string?>>? ValoresComponenteExpression { get; set; }

        /// <summary>
        /// A required field with empty text gets the required message. Non-empty text that fails
        /// TryParse gets the invalid message, whether or not the field is required; "31/02/2024" is
        /// one example. Otherwise there is no error.
        /// </summary>
        private string? FormValidationError
            => Obrigatoria && !HasValue ? Localizer["common.required"]
               : HasValue && TryParse(DisplayValue) is null ? Localizer.Get("common.invalid", "Valor inválido.")
               : null;

        [Parameter]
        public bool Obrigatoria { get; set; }

        [Parameter]
        public int IDComponentePai { get; set; }

        [Parameter]
        public string? ComponenteFilho { get; set; }

        [Parameter]
        public string? ValoresComponente { get; set; }

        [Parameter]
        public EventCallback<string?> ValoresComponenteChanged { get; set; }

        [Parameter]
        public DateOnly? ValorComponente { get; set; }

        [Parameter]
        public EventCallback<DateOnly?> ValorComponenteChanged { get; set; }

        [Parameter]
        public EventCallback<DateOnly?> OnClientChange { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; } = default!;

        [Inject]
        private IFSLocalizer Localizer { get; set; } = default!;

        private string ContainerId => "componente_" + EffectiveId;

        private string InputId => "dataInput_" + EffectiveId;

        private string FeedbackId => InputId + "_Feedback";

        /// <summary>
        /// The feedback div exists only for required fields, so aria-describedby points to it only
        /// then. A null value makes Blazor omit the attribute.
        /// </summary>
        private string? FeedbackReference => Obrigatoria ? FeedbackId : null;

        private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;

        private string ResolvedLabelColumnCssClass => GetResolvedLabelColumnCssClass();

        private string ResolvedInputColumnCssClass => GetResolvedInputColumnCssClass();

        private string ResolvedLabelCssClass => GetResolvedLabelCssClass();

        private string ContainerStyle => ResolveContainerStyle(IDComponentePai);

        /// <summary>
        /// Only the exact culture "en-US" gets month-first. Every other culture, en-GB included,
        /// gets day-first.
        /// </summary>
        private string DateFormat
            => Localizer.Culture.Name.Equals("en-US", StringComparison.OrdinalIgnoreCase) ? "MM/dd/yyyy" : "dd/MM/yyyy";

        /// <summary>
        /// Any Spanish culture maps to es-ES, and anything that is neither en-US nor Spanish maps
        /// to pt-BR.
        /// </summary>
        private string Locale => Localizer.Culture.Name.Equals("en-US", StringComparison.OrdinalIgnoreCase) ? "en-US"
            : Localizer.Culture.TwoLetterISOLanguageName.Equals("es", StringComparison.OrdinalIgnoreCase) ? "es-ES" : "pt-BR";

        /// <summary>
        /// Typed text wins over the date, so an unparsable entry stays on screen. Otherwise
        /// 2024-03-05 shows as "05/03/2024", or "03/05/2024" under en-US. With neither value set,
        /// the result is an empty string.
        /// </summary>
        private string DisplayValue => !string.IsNullOrWhiteSpace(ValoresComponente)
            ? ValoresComponente
            : ValorComponente?.ToString(DateFormat, Localizer.Culture) ?? string.Empty;

        private bool HasValue => !string.IsNullOrWhiteSpace(DisplayValue);

        /// <summary>
        /// The is-valid/is-invalid class appears only after a change has been made, and only on
        /// required fields.
        /// </summary>
        private string InputCssClass => $"form-control{(_touched && Obrigatoria ? (FormValidationError is null ? " is-valid" : " is-invalid") : string.Empty)}";

        private string FeedbackCssClass => _touched && FormValidationError is null ? "valid-feedback" : "invalid-feedback";

        private string FeedbackText => !_touched ? Localizer["common.required"] : FormValidationError ?? Localizer.Get("common.valid", "Válido.");

        /// <summary>
        /// These layout defaults are set in the constructor, before any parameters are applied.
        /// </summary>
        public FSCalendario()
        {
            RowCssClass = "row g-3 align-items-start";
            LabelColumnCssClass = "col-md-6";
            InputColumnCssClass = "col-md-6";
            LabelCssClass = "form-label fw-semibold mb-0";
            PosicaoTitulo = "lateral";
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FSFormValidation>(0);
            builder.AddComponentParameter(1, "Owner", this);
            builder.AddComponentParameter(2, "FieldName", "ValorComponente");
            // The cast to LambdaExpression lets ?? combine the two differently typed expressions.
            // The date expression is preferred when both are set.
            builder.AddComponentParameter(3, "Expression", (LambdaExpression?)ValorComponenteExpression ?? ValoresComponenteExpression);
            builder.AddComponentParameter(4, "Value", DisplayValue);
            builder.AddComponentParameter(5, "Error", FormValidationError);
            builder.AddComponentParameter(6, "Active", DependencyActive);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\r\n\r\n");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "id", ContainerId);
            builder.AddAttribute(10, "class", ContainerCssClass);
            builder.AddAttribute(11, "style", ContainerStyle);

            builder.OpenComponent<FSDependencyObserver>(12);
            builder.AddComponentParameter(13, "RootId", ContainerId);
            builder.AddComponentParameter(14, "Token", FieldDependencyToken);
            builder.AddComponentParameter(15, "ParentId", DependencyParentId);
            builder.AddComponentParameter(16, "Children", FieldDependencyChildren);
            builder.AddComponentParameter(17, "Values", FieldDependencyValues);
            builder.AddComponentParameter(18, "Response", FieldDependencyResponse);
            builder.AddComponentParameter(19, "Hidden", Hidden);
            builder.AddComponentParameter(20, "Active", DependencyActive);
            builder.AddComponentParameter(21, "Changed", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
            builder.CloseComponent();
            builder.AddMarkupContent(22, "\r\n    ");

            builder.OpenElement(23, "fieldset");
            builder.AddAttribute(24, "class", "fs-dependency-fieldset");
            // A false value makes Blazor omit the disabled attribute, so the fieldset is enabled
            // while the dependency is active.
            builder.AddAttribute(25, "disabled", !DependencyActive);

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", RowCssClass);

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", ResolvedLabelColumnCssClass);
            builder.OpenElement(30, "label");
            builder.AddAttribute(31, "class", ResolvedLabelCssClass);
            builder.AddAttribute(32, "for", InputId);
            builder.AddContent(33, TextoComponente);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n        ");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", ResolvedInputColumnCssClass);
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "input-group has-validation");

            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "type", "text");
            builder.AddAttribute(41, "class", InputCssClass);
            builder.AddAttribute(42, "id", InputId);
            builder.AddAttribute(43, "name", InputId);
            builder.AddAttribute(44, "value", DisplayValue);
            builder.AddAttribute(45, "data-toggle-ids", ComponenteFilho);
            builder.AddAttribute(46, "required", Obrigatoria);
            builder.AddAttribute(47, "lang", Localizer.Culture.Name);
            builder.AddAttribute(48, "aria-describedby", FeedbackReference);
            builder.AddAttribute(49, "data-val-required", RequiredAttribute);
            // This is the HTML change event, which fires when the entry is committed and not on
            // each keystroke.
            builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
            builder.AddMultipleAttributes(51, AdditionalAttributes);
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                ");
            builder.AddMarkupContent(53, "<span class=\"input-group-text\"><i class=\"bi bi-calendar-event\"></i></span>");

            if (Obrigatoria)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "id", FeedbackId);
                builder.AddAttribute(56, "class", FeedbackCssClass);
                builder.AddContent(57, FeedbackText);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // This runs once, after the input exists in the DOM. The locale, format and
                // messages are all read from the current localizer culture.
                await JS.InvokeVoidAsync("MIVEMEX_Core.calendarInitialize", InputId, Locale, DateFormat, FSDatePickerLocalization.Messages(Localizer));
                _clientInitialized = true;
            }
        }

        /// <summary>
        /// This runs before base applies the parameters, so ValoresComponente still holds the
        /// previous text. For example, the text "05/03/2024" parses to 2024-03-05. If the parent
        /// sends that same date, the text is kept. If it sends 2024-04-01, the text is cleared and
        /// the field shows "01/04/2024". Invalid text parses to null, so it is kept only while the
        /// parent also sends null.
        /// </summary>
        public override Task SetParametersAsync(ParameterView parameters)
        {
            // The typed text stays shown only while it still stands for the date the parent passes.
            if (!parameters.TryGetValue<string?>(nameof(ValoresComponente), out _)
                && parameters.TryGetValue<DateOnly?>(nameof(ValorComponente), out var valor)
                && valor != TryParse(ValoresComponente))
            {
                ValoresComponente = null;
            }

            return base.SetParametersAsync(parameters);
        }

        private async Task HandleChange(ChangeEventArgs args)
        {
            // Input is ignored entirely while the dependency is inactive: nothing is marked
            // touched and no callbacks fire.
            if (!DependencyActive)
            {
                return;
            }

            _touched = true;
            ValoresComponente = args.Value?.ToString();
            ValorComponente = TryParse(ValoresComponente);
            // The locals hold this change's values, so later callbacks still get them if an
            // earlier callback's re-render resets the properties.
            var value = ValoresComponente;
            var accepted = ValorComponente;
            // Callbacks run in a fixed order: text first, then the date, then OnClientChange.
            // Unparsable text sends null as the date.
            await ValoresComponenteChanged.InvokeAsync(value);
            await ValorComponenteChanged.InvokeAsync(accepted);
            await OnClientChange.InvokeAsync(accepted);
        }

        /// <summary>
        /// The formats are exact and tried in order: the culture format first, then ISO, day-first
        /// and month-first. Outside en-US, "03/05/2024" becomes 3 May, while "12/31/2024" fails
        /// day-first and becomes 31 Dec through month-first. Single-digit input such as "5/3/2024"
        /// fails every format, and null or empty text yields null.
        /// </summary>
        private DateOnly? TryParse(string? value)
            => DateOnly.TryParseExact(value, [DateFormat, "yyyy-MM-dd", "dd/MM/yyyy", "MM/dd/yyyy"],
                Localizer.Culture, DateTimeStyles.None, out var date)
                ? date
                : null;

        /// <summary>
        /// Repeated calls do nothing because of _disposed. JSDisconnectedException is swallowed
        /// because the browser side is already gone, leaving nothing to tear down.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (!_clientInitialized)
            {
                return;
            }
            try
            {
                await JS.InvokeVoidAsync("MIVEMEX_Core.calendarDispose", InputId);
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }
}
