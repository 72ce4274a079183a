/*
 * Renders a form field that picks one value (select mode) or several (check and tag modes) from a
 * list of options, inside an FSFieldLayout wrapper that handles label, layout and dependency
 * state. The options come from Itens, Opcoes or parsed strings. The current selection comes from
 * ValoresSelecionados, ValoresComponente or ValorComponente: SetParametersAsync decides which
 * source wins, BuildSelectedValues reads it, and SetSelectionAsync writes all three back and
 * raises the change callbacks. After each render, OnAfterRenderAsync initializes the client script
 * through JS interop and passes a DotNetObjectReference, through which the script calls
 * OpenMenuAsync and CloseMenuAsync. When a cascading EditContext exists, the component adds a
 * required message while the field is mandatory, active and has no enabled selected option.
 */
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.Linq;

namespace MIVEMEX.Core.Components;

public class FSComboBox : FSComponentBase, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Added as a valueless attribute to every element this component renders, including the raw
    /// markup inside each tag's remove button, so stylesheet rules keyed on it match these
    /// elements.
    /// </summary>
    private const string ScopeAttribute = "b-3z0ifp7li0";

    /// <summary>
    /// Keys removed, case-insensitively, from AdditionalAttributes before they are spread on the
    /// root div. Caller attributes therefore cannot replace the id, class or data-fs-selectbox
    /// marker written there, and can never add a style.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "class", "style", "data-fs-selectbox"
    };

    /// <summary>
    /// Random per-instance key in "N" format (32 hex digits, no hyphens). It is sent with both
    /// choiceInitialize and choiceDispose, so the client can match the teardown call to this
    /// instance's registration.
    /// </summary>
    private readonly string _choiceRegistration = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Context whose events are currently subscribed. RegisterFormValidation compares it by
    /// reference with FormContext on every parameter set and resubscribes when the two differ.
    /// </summary>
    private EditContext? _registeredContext;
    private ValidationMessageStore? _validationMessages;
    private FieldIdentifier _validationField;
    /// <summary>
    /// Becomes true after the form requests validation or this field changes. From then on every
    /// parameter set refreshes the messages. DetachFormValidation resets it.
    /// </summary>
    private bool _validationRequested;
    /// <summary>
    /// Latched true the first time the parent passes ValoresSelecionados and never reset. From then
    /// on that list is the selection source even when it is empty.
    /// </summary>
    private bool _usesSelectedValues;
    private bool _open;
    private bool _disposed;
    private bool _clientInitialized;
    /// <summary>
    /// Holds "first", "last" or null. OnAfterRenderAsync reads it once while the menu is open,
    /// sends the matching focus request to the client, and then clears it.
    /// </summary>
    private string? _focusMenu;
    /// <summary>
    /// Created lazily on the first render and reused for every later choiceInitialize call. It is
    /// disposed in DisposeClientAsync.
    /// </summary>
    private DotNetObjectReference<FSComboBox>? _choiceReference;
    private bool _touched;
    /// <summary>
    /// Text typed into the filter box. Only FilterChanged assigns it, so it persists across menu
    /// open and close.
    /// </summary>
    private string? _filter;
    /// <summary>
    /// Task started by Dispose. DisposeAsync returns it so async callers can await the client
    /// teardown.
    /// </summary>
    private Task? _clientDisposal;

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    [Inject]
    private IFSLocalizer Localizer { get; set; } = default!;

    [Parameter]
    public bool Obrigatoria { get; set; }

    [Parameter]
    public int IDComponentePai { get; set; }

    /// <summary>
    /// Accepted as IEnumerable&lt;FSOption&gt;, IEnumerable&lt;FSComboBoxItem&gt;, or any value
    /// converted to text and split on ';' or ','. It is read only when Itens is empty.
    /// </summary>
    [Parameter]
    public object? Opcoes { get; set; }

    /// <summary>
    /// In the text case of Opcoes, this is parsed the same way and paired by position with the
    /// parsed texts to give each option its value.
    /// </summary>
    [Parameter]
    public string? OpcoesValores { get; set; }

    /// <summary>
    /// Takes precedence over Opcoes whenever it has at least one item.
    /// </summary>
    [Parameter]
    public IReadOnlyList<FSComboBoxItem> Itens { get; set; } = [];

    [Parameter]
    public string? ComponenteFilho { get; set; }

    [Parameter]
    public string? ValoresComponente { get; set; }

    [Parameter] public EventCallback<string?> ValoresComponenteChanged { get; set; }
    [Parameter]
    public string? RespostaComponentePaiRequerida { get; set; }

    [Parameter]
    public bool Filtro { get; set; }

    /// <summary>
    /// When not blank, this overrides ComboMode. Mode normalizes whichever of the two is used.
    /// </summary>
    [Parameter]
    public string? SelectMode { get; set; }

    [Parameter]
    public string? ComboMode { get; set; } = "Select";

    [Parameter]
    public bool TemaBotao { get; set; }

    /// <summary>
    /// Used to join multiple values. Its first character is also a split character when reading
    /// ValoresComponente. An empty value falls back to ";".
    /// </summary>
    [Parameter]
    public string Separador { get; set; } = ";";

    [Parameter]
    public string? ClasseCssTag { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>
    /// Passed through FSCssSecurity.Color with a fallback before it reaches the data attribute or
    /// the inline tag style.
    /// </summary>
    [Parameter]
    public string CorTagPadrao { get; set; } = "#0d6efd";

    [Parameter]
    public string CorTextoTagPadrao { get; set; } = "#fff";

    [Parameter]
    public string? ValorComponente { get; set; }

    [Parameter] public EventCallback<string?> ValorComponenteChanged { get; set; }
    [Parameter]
    public IReadOnlyList<string>? ValoresSelecionados { get; set; }

    [Parameter]
    public EventCallback<IReadOnlyList<string>?> ValoresSelecionadosChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnClientChange { get; set; }

    [Parameter]
    public EventCallback<FSSelectionChange> OnSelectionChanged { get; set; }

    [Parameter]
    public EventCallback<string?> OnClientSelect { get; set; }

    /// <summary>
    /// When true, a Clear button is shown whenever at least one value is selected, even a value
    /// that has no matching option.
    /// </summary>
    [Parameter]
    public bool PermitirLimpar { get; set; } = true;

    [CascadingParameter]
    private EditContext? FormContext { get; set; }

    /// <summary>
    /// The first non-null of the three expressions defines the FieldIdentifier used for EditContext
    /// validation. This one is checked first.
    /// </summary>
    [Parameter]
    public System.Linq.Expressions.Expression<Func<IReadOnlyList<string>?>>? ValoresSelecionadosExpression { get; set; }

    [Parameter]
    public System.Linq.Expressions.Expression<Func<string?>>? ValoresComponenteExpression { get; set; }

    [Parameter]
    public System.Linq.Expressions.Expression<Func<string?>>? ValorComponenteExpression { get; set; }

    /// <summary>
    /// Sequence numbers are hard-coded and continue from 21 in BuildFieldContent. The diffing
    /// algorithm relies on each number staying tied to the same source position, so renumbering or
    /// reusing them breaks incremental rendering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FSFieldLayout>(0);
        builder.AddComponentParameter(1, "DependencyToken", FieldDependencyToken);
        builder.AddComponentParameter(2, "DependencyChildren", FieldDependencyChildren);
        builder.AddComponentParameter(3, "DependencyValues", FieldDependencyValues);
        builder.AddComponentParameter(4, "DependencyResponse", FieldDependencyResponse);
        builder.AddComponentParameter(5, "DependencyEnabled", (bool?)DependencyActive);
        // The layout reports dependency changes through this callback into the base
        // SetDependencyActiveAsync. That is how DependencyActive changes, and every interactive
        // handler checks it.
        builder.AddComponentParameter(6, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
        builder.AddComponentParameter(7, "Id", SelectId);
        builder.AddComponentParameter(8, "ContainerId", ContainerId);
        builder.AddComponentParameter(9, "TextoComponente", TextoComponente);
        builder.AddComponentParameter(10, "Obrigatoria", Obrigatoria);
        builder.AddComponentParameter(11, "IDComponentePai", IDComponentePai);
        builder.AddComponentParameter(12, "ContainerCssClass", ContainerCssClass);
        builder.AddComponentParameter(13, "RowCssClass", RowCssClass);
        builder.AddComponentParameter(14, "LabelColumnCssClass", LabelColumnCssClass);
        builder.AddComponentParameter(15, "InputColumnCssClass", InputColumnCssClass);
        builder.AddComponentParameter(16, "LabelCssClass", LabelCssClass);
        builder.AddComponentParameter(17, "PosicaoTitulo", PosicaoTitulo);
        builder.AddComponentParameter(18, "Hidden", Hidden);
        builder.AddComponentParameter(19, "HiddenStyle", HiddenStyle);
        // The field body is passed as the layout's ChildContent fragment, so it renders inside
        // whatever wrapper FSFieldLayout produces.
        builder.AddAttribute(20, "ChildContent", (RenderFragment)BuildFieldContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the root div, which carries mode, separator, colors and feedback id as data-
    /// attributes. Inside it are a hidden input holding the serialized value, a hidden select for
    /// native required validation, the trigger button, tag badges, a clear button and the option
    /// menu. The feedback text follows the root div.
    /// </summary>
    private void BuildFieldContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "id", Token);
        builder.AddAttribute(23, "class", "fs-selectbox position-relative");
        builder.AddAttribute(24, "data-fs-selectbox", Token);
        builder.AddAttribute(25, "data-mode", Mode);
        builder.AddAttribute(26, "data-placeholder", ResolvedPlaceholder);
        builder.AddAttribute(27, "data-separator", ResolvedSeparator);
        builder.AddAttribute(28, "data-filter", Filtro.ToString().ToLowerInvariant());
        builder.AddAttribute(29, "data-default-color", SafeTagColor);
        builder.AddAttribute(30, "data-default-text-color", SafeTagTextColor);
        builder.AddAttribute(31, "data-tag-class-extra", ClasseCssTag);
        builder.AddAttribute(32, "data-feedback-id", FeedbackId);
        // Spread after the fixed attributes. The reserved keys have already been removed by
        // SafeAdditionalAttributes.
        builder.AddMultipleAttributes(33, SafeAdditionalAttributes);
        builder.AddAttribute(34, ScopeAttribute);

        // The hidden input's name is SelectId, so a plain form post submits SerializedValue.
        // Example: in check mode, values A and B with separator ";" post "A;B".
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "type", "hidden");
        builder.AddAttribute(37, "id", SelectId + "_value");
        builder.AddAttribute(38, "name", SelectId);
        builder.AddAttribute(39, "value", SerializedValue);
        builder.AddAttribute(40, "data-toggle-ids", ComponenteFilho);
        builder.AddAttribute(41, "data-control-RespostaComponentePaiRequerida", RespostaComponentePaiRequerida);
        builder.AddAttribute(42, "data-control-Obrigatoria", Obrigatoria.ToString().ToLowerInvariant());
        // Boolean attribute values make Blazor emit the attribute only when true, so "required"
        // appears only on mandatory fields.
        builder.AddAttribute(43, "required", Obrigatoria);
        builder.AddAttribute(44, "aria-describedby", FeedbackReference);
        builder.AddAttribute(45, "data-val-required", RequiredAttribute);
        builder.AddAttribute(46, ScopeAttribute);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n        ");

        // The visually hidden select mirrors HasValue. The empty option is selected when there is
        // no enabled selected value, otherwise the "selected" option is. Native required
        // validation of this select therefore follows HasValue, and its id is passed to
        // initializeCompositeValidation.
        builder.OpenElement(48, "select");
        builder.AddAttribute(49, "id", SelectId + "_validation");
        builder.AddAttribute(50, "class", "visually-hidden fs-composite-validation");
        builder.AddAttribute(51, "tabindex", "-1");
        builder.AddAttribute(52, "aria-hidden", "true");
        builder.AddAttribute(53, "required", Obrigatoria);
        builder.AddAttribute(54, ScopeAttribute);
        builder.OpenElement(55, "option");
        builder.AddAttribute(56, "value");
        builder.AddAttribute(57, "selected", !HasValue);
        builder.AddAttribute(58, ScopeAttribute);
        builder.CloseElement();
        builder.OpenElement(59, "option");
        builder.AddAttribute(60, "value", "selected");
        builder.AddAttribute(61, "selected", HasValue);
        builder.AddAttribute(62, ScopeAttribute);
        builder.AddContent(63, "selected");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n        ");

        // The trigger button carries SelectId as its id, which is the id passed to choiceFocus
        // when focus returns to the trigger. A null aria-invalid omits the attribute entirely.
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "button");
        builder.AddAttribute(67, "id", SelectId);
        builder.AddAttribute(68, "aria-required", Obrigatoria.ToString().ToLowerInvariant());
        builder.AddAttribute(69, "aria-invalid", Obrigatoria && !HasValue ? "true" : null);
        builder.AddAttribute(70, "class", ButtonCssClass);
        builder.AddAttribute(71, "aria-controls", Token + "_list");
        builder.AddAttribute(72, "aria-haspopup", "listbox");
        builder.AddAttribute(73, "aria-expanded", _open.ToString().ToLowerInvariant());
        builder.AddAttribute(74, "aria-describedby", FeedbackReference);
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        builder.AddAttribute(76, ScopeAttribute);
        builder.OpenElement(77, "span");
        builder.AddAttribute(78, "class", "fs-selectbox-value d-flex flex-wrap gap-2 align-items-center");
        builder.AddAttribute(79, ScopeAttribute);
        builder.OpenElement(80, "span");
        // SelectedLabels keeps only values that match an option. A selected value with no option
        // shows the placeholder here, while the tag badges below still show the raw value.
        builder.AddAttribute(81, "class", SelectedLabels.Count == 0 ? "text-secondary" : null);
        builder.AddAttribute(82, ScopeAttribute);
        builder.AddContent(83, SelectedLabels.Count == 0 ? ResolvedPlaceholder : string.Join(", ", SelectedLabels));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (Mode == "tag")
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "d-flex flex-wrap gap-2 mt-1");
            builder.AddAttribute(86, ScopeAttribute);
            // Each iteration gets a fresh foreach variable, so every remove button's lambda
            // captures its own value.
            foreach (var value in SelectedValues)
            {
                var label = FindOption(value)?.Texto ?? value;
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", TagCssClass);
                builder.AddAttribute(89, "style", TagStyle);
                builder.AddAttribute(90, ScopeAttribute);
                builder.OpenElement(91, "span");
                builder.AddAttribute(92, ScopeAttribute);
                builder.AddContent(93, label);
                builder.CloseElement();
                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "type", "button");
                builder.AddAttribute(96, "class", "fs-combobox-tag-remove");
                builder.AddAttribute(97, "aria-label", Localizer.Get("selectbox.remove", "Remover") + ": " + label);
                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveTagAsync(value)));
                builder.AddAttribute(99, ScopeAttribute);
                // Raw markup receives no attributes from the builder, so the scope attribute is
                // written into the markup string itself.
                builder.AddMarkupContent(100, "<span class=\"fs-combobox-tag-remove-mark\" " + ScopeAttribute + ">&times;</span>");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        if (PermitirLimpar && SelectedValues.Count > 0)
        {
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "type", "button");
            builder.AddAttribute(103, "class", "btn btn-sm btn-link fs-selectbox-clear");
            builder.AddAttribute(104, "aria-label", Localizer.Get("common.clear", "Limpar"));
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
            builder.AddAttribute(106, ScopeAttribute);
            builder.AddContent(107, Localizer.Get("common.clear", "Limpar"));
            builder.CloseElement();
        }

        // The menu's visibility comes only from the "show" class that MenuCssClass adds while
        // _open is true. aria-multiselectable is omitted in select mode.
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "id", Token + "_list");
        builder.AddAttribute(110, "class", MenuCssClass);
        builder.AddAttribute(111, "role", "listbox");
        builder.AddAttribute(112, "aria-multiselectable", Mode == "select" ? null : "true");
        builder.AddAttribute(113, ScopeAttribute);

        if (Filtro)
        {
            builder.OpenElement(114, "input");
            builder.AddAttribute(115, "type", "text");
            builder.AddAttribute(116, "id", SelectId + "_filter");
            builder.AddAttribute(117, "name", SelectId + "_filter");
            builder.AddAttribute(118, "class", "form-control form-control-sm mb-2 fs-selectbox-filter");
            builder.AddAttribute(119, "autocomplete", "off");
            builder.AddAttribute(120, "value", _filter);
            // The filter updates on every keystroke. The component re-renders after the handler
            // returns, so FilteredOptions recomputes with the new text.
            builder.AddAttribute(121, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterChanged));
            builder.AddAttribute(122, "placeholder", Localizer.Get("selectbox.filter_placeholder", "Filtrar opções"));
            builder.AddAttribute(123, ScopeAttribute);
            builder.CloseElement();
        }

        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "fs-selectbox-options");
        builder.AddAttribute(126, ScopeAttribute);

        // This checks FilteredOptions before the tag-mode exclusion below. In tag mode with every
        // option already selected, the list is empty but this message is not shown.
        if (FilteredOptions.Count == 0)
        {
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "dropdown-item text-secondary");
            builder.AddAttribute(129, ScopeAttribute);
            builder.AddContent(130, Localizer.Get("selectbox.no_options", "Nenhuma opção encontrada."));
            builder.CloseElement();
        }
        else if (Mode == "select")
        {
            foreach (var option in FilteredOptions)
            {
                var selected = IsSelected(option.Value);
                // The disabled attribute blocks clicks in the browser. SelectSingleAsync also
                // rejects disabled options on its own.
                builder.OpenElement(131, "button");
                builder.AddAttribute(132, "type", "button");
                builder.AddAttribute(133, "role", "option");
                builder.AddAttribute(134, "aria-selected", selected ? "true" : "false");
                builder.AddAttribute(135, "class", selected ? "dropdown-item active" : "dropdown-item");
                builder.AddAttribute(136, "disabled", option.Disabled);
                builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSingleAsync(option)));
                builder.AddAttribute(138, ScopeAttribute);
                builder.AddContent(139, option.Texto);
                builder.CloseElement();
            }
        }
        else
        {
            // Tag mode hides options that are already selected, because they appear as badges.
            // Check mode lists every option with its checkbox state.
            foreach (var option in FilteredOptions.Where(item => Mode != "tag" || !IsSelected(item.Value)))
            {
                var selected = IsSelected(option.Value);
                builder.OpenElement(140, "label");
                builder.AddAttribute(141, "role", "option");
                builder.AddAttribute(142, "aria-selected", selected ? "true" : "false");
                builder.AddAttribute(143, "class", "dropdown-item d-flex align-items-center gap-2");
                builder.AddAttribute(144, ScopeAttribute);
                builder.OpenElement(145, "input");
                builder.AddAttribute(146, "type", "checkbox");
                builder.AddAttribute(147, "class", "form-check-input mt-0");
                builder.AddAttribute(148, "checked", selected);
                builder.AddAttribute(149, "disabled", option.Disabled);
                builder.AddAttribute(150, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    args => ToggleOptionAsync(option, args.Value is bool isChecked && isChecked)));
                builder.AddAttribute(151, ScopeAttribute);
                builder.CloseElement();
                builder.AddMarkupContent(152, "\r\n                            ");
                builder.OpenElement(153, "span");
                builder.AddAttribute(154, ScopeAttribute);
                builder.AddContent(155, option.Texto);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The feedback element exists only for mandatory fields, matching FeedbackReference, which
        // makes aria-describedby point to this id only in that case.
        if (Obrigatoria)
        {
            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "id", FeedbackId);
            builder.AddAttribute(158, "class", FeedbackCssClass);
            builder.AddAttribute(159, ScopeAttribute);
            builder.AddContent(160, FeedbackText);
            builder.CloseElement();
        }
    }

    [JSInvokable]
    public async Task OpenMenuAsync(bool last = false)
    {
        if (_disposed || !DependencyActive)
        {
            return;
        }

        _open = true;
        _focusMenu = last ? "last" : "first";
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task CloseMenuAsync(bool restore = false)
    {
        if (_disposed || !_open)
        {
            return;
        }

        _open = false;
        _focusMenu = null;
        await InvokeAsync(StateHasChanged);
        if (restore)
        {
            await FocusTriggerAsync();
        }
    }

    /// <summary>
    /// Returns a completed task when no IJSRuntime is available, so callers can always await it.
    /// </summary>
    private Task FocusTriggerAsync()
        => Services.GetService(typeof(IJSRuntime)) is IJSRuntime runtime
            ? runtime.InvokeVoidAsync("MIVEMEX_Core.choiceFocus", Token, SelectId).AsTask()
            : Task.CompletedTask;

    /// <summary>
    /// Clears with an empty list and an empty string as the changed value, then closes the menu.
    /// The re-render that follows the event handler shows the closed state.
    /// </summary>
    private async Task ClearAsync()
    {
        if (!DependencyActive)
        {
            return;
        }

        await SetSelectionAsync([], string.Empty);
        _open = false;
        await FocusTriggerAsync();
    }
    private string ComponentToken => ResolveComponentToken();

    /// <summary>
    /// Example with EffectiveId "x": SelectId is "x_select", Token is "x_fsselect", FeedbackId is
    /// "x_select_Feedback", and the menu id is "x_fsselect_list".
    /// </summary>
    private string ContainerId => "componente_" + ComponentToken;
    private string SelectId => EffectiveId + "_select";
    private string Token => EffectiveId + "_fsselect";
    private string FeedbackId => SelectId + "_Feedback";
    private string? FeedbackReference => Obrigatoria ? FeedbackId : null;
    private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;

    private string ResolvedPlaceholder
        => !string.IsNullOrWhiteSpace(Placeholder)
            ? Placeholder!
            : Localizer.Get("common.select_placeholder", "Selecione");

    private string ResolvedSeparator
        => !string.IsNullOrEmpty(Separador) ? Separador : ";";

    /// <summary>
    /// Examples: SelectMode " Tags " gives "tag". A blank SelectMode with ComboMode "Select" gives
    /// "select". "checkbox" gives "check". Any unrecognized text gives "select".
    /// </summary>
    private string Mode => (string.IsNullOrWhiteSpace(SelectMode) ? ComboMode : SelectMode)
        .Trim().ToLowerInvariant() switch
    {
        "check" or "checkbox" => "check",
        "tag" or "tags" => "tag",
        _ => "select"
    };

    /// <summary>
    /// Options and SelectedValues are rebuilt on every access rather than cached, so each read
    /// reflects the current parameters and internal writes.
    /// </summary>
    private IReadOnlyList<FSComboBoxItem> Options => BuildOptions();

    private IReadOnlyList<string> SelectedValues => BuildSelectedValues();

    private IReadOnlyList<string> SelectedLabels => SelectedValues
        .Select(FindOption)
        .Where(option => option is not null)
        .Select(option => option!.Texto)
        .ToArray();

    /// <summary>
    /// Text is matched with current-culture, case-insensitive comparison, and values with ordinal,
    /// case-insensitive comparison. For example, filter "rj" matches the option with value "RJ" and
    /// text "Rio" through its value.
    /// </summary>
    private IReadOnlyList<FSComboBoxItem> FilteredOptions
        => string.IsNullOrWhiteSpace(_filter)
            ? Options
            : [.. Options.Where(option =>
                option.Texto.Contains(_filter, StringComparison.CurrentCultureIgnoreCase)
                || option.Value.Contains(_filter, StringComparison.OrdinalIgnoreCase))];

    /// <summary>
    /// Select mode serializes only the first value. The other modes join all values with the
    /// resolved separator, for example "A;B".
    /// </summary>
    private string SerializedValue => Mode == "select"
        ? SelectedValues.FirstOrDefault() ?? string.Empty
        : string.Join(ResolvedSeparator, SelectedValues);

    /// <summary>
    /// Counts only values that match an enabled option. Selected value "X" with no option "X", or
    /// with a disabled one, gives false. The required check then fails even though the hidden input
    /// holds "X".
    /// </summary>
    private bool HasValue => SelectedValues.Any(value =>
    {
        var option = FindOption(value);
        return option is not null && !option.Disabled;
    });

    /// <summary>
    /// is-valid and is-invalid appear only on mandatory fields after the first SetSelectionAsync
    /// call sets _touched. Before that, the button shows neither state.
    /// </summary>
    private string ButtonCssClass => "form-select text-start fs-combobox-button fs-selectbox-button"
        + (TemaBotao ? " fs-combobox-button-themed fs-selectbox-button-themed" : string.Empty)
        + (_touched && Obrigatoria ? (HasValue ? " is-valid" : " is-invalid") : string.Empty);

    private string MenuCssClass => "dropdown-menu shadow-sm w-100 p-2 fs-selectbox-menu"
        + (_open ? " show" : string.Empty);

    private string FeedbackCssClass => _touched && HasValue ? "valid-feedback" : "invalid-feedback";
    private string FeedbackText
        => _touched && HasValue ? Localizer.Get("common.valid", "Válido.") : Localizer["common.required"];

    private string SafeTagColor => FSCssSecurity.Color(CorTagPadrao, "#0d6efd");
    private string SafeTagTextColor => FSCssSecurity.Color(CorTextoTagPadrao, "#ffffff");
    /// <summary>
    /// With ClasseCssTag null, the concatenation starts with a space, which the outer Trim removes.
    /// </summary>
    private string TagCssClass => (ClasseCssTag?.Trim() + " badge d-inline-flex align-items-center gap-2 px-3 py-2").Trim();
    private string TagStyle => $"background-color:{SafeTagColor};border:1px solid {SafeTagColor};color:{SafeTagTextColor}";

    /// <summary>
    /// Yields null when no additional attributes were given. Otherwise it is a case-insensitive
    /// copy without the reserved keys.
    /// </summary>
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes => AdditionalAttributes?
        .Where(item => !ReservedAttributes.Contains(item.Key))
        .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Example: Opcoes "Sim;Não" with OpcoesValores "1,2" gives items (1, Sim) and (2, Não). If
    /// OpcoesValores has fewer entries, the remaining items use their text as value. Items with
    /// blank text are then dropped, a blank value is replaced by the trimmed text, and duplicates
    /// by case-insensitive value keep only the first.
    /// </summary>
    private IReadOnlyList<FSComboBoxItem> BuildOptions()
    {
        var values = Parse(OpcoesValores);
        var source = Itens.Count > 0
            ? Itens
            : Opcoes is IEnumerable<FSOption> options
                ? options.Select(item => new FSComboBoxItem(item.Value, item.Text, item.Disabled))
                : Opcoes is IEnumerable<FSComboBoxItem> itens
                    ? itens
                    : Parse(Opcoes)
                        .Select((text, index) => new FSComboBoxItem(index < values.Length ? values[index] : text, text, false));

        return [.. source
            .Where(item => !string.IsNullOrWhiteSpace(item.Texto))
            .Select(item => item with
            {
                Value = string.IsNullOrWhiteSpace(item.Value) ? item.Texto.Trim() : item.Value.Trim(),
                Texto = item.Texto.Trim()
            })
            .DistinctBy(item => item.Value, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// A list that the parent bound, or any non-empty list, wins over the strings. Otherwise
    /// ValoresComponente is read before ValorComponente. Example in check mode: "a, b;A" gives a
    /// and b. In select mode the whole trimmed text is one value, so "a;b" stays "a;b".
    /// </summary>
    private IReadOnlyList<string> BuildSelectedValues()
    {
        // SetSelectionAsync also assigns ValoresSelecionados, so a non-empty internal selection
        // wins even when the parent never bound the list. An empty one falls through to the
        // strings, which that method also emptied.
        if (ValoresSelecionados is not null && (_usesSelectedValues || ValoresSelecionados.Count > 0))
        {
            return Mode == "select"
                ? [.. ValoresSelecionados.Take(1)]
                : [.. ValoresSelecionados.Distinct(StringComparer.OrdinalIgnoreCase)];
        }

        var raw = ValoresComponente ?? ValorComponente;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        if (Mode == "select")
        {
            return [raw.Trim()];
        }

        return [.. raw
            .Split([';', ',', ResolvedSeparator[0]], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Null converts to an empty string and yields an empty array. Entries are trimmed and empty
    /// entries removed.
    /// </summary>
    private static string[] Parse(object? value)
        => (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
            .Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Returns the first option whose value matches case-insensitively, or null, so callers fall
    /// back to the raw value for display.
    /// </summary>
    private FSComboBoxItem? FindOption(string value)
        => Options.FirstOrDefault(option => option.Value.Equals(value, StringComparison.OrdinalIgnoreCase));

    private bool IsSelected(string value)
        => SelectedValues.Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Opening queues focus on the first item. Closing leaves _focusMenu alone, but
    /// OnAfterRenderAsync ignores it while the menu is closed.
    /// </summary>
    private void ToggleMenu()
    {
        if (!DependencyActive)
        {
            return;
        }

        _open = !_open;
        if (_open)
        {
            _focusMenu = "first";
        }
    }

    private void FilterChanged(ChangeEventArgs args)
        => _filter = args.Value?.ToString();

    /// <summary>
    /// The option's value serves as both the whole selection and the changed value. The menu then
    /// closes and focus returns to the trigger.
    /// </summary>
    private async Task SelectSingleAsync(FSComboBoxItem option)
    {
        if (option.Disabled || !DependencyActive)
        {
            return;
        }

        await SetSelectionAsync([option.Value], option.Value);
        _open = false;
        await FocusTriggerAsync();
    }

    /// <summary>
    /// Checking adds the value only if no case-insensitive match is present. Unchecking removes
    /// every match. In tag mode the menu stays open and focus returns to the first item, because
    /// the chosen option disappears from the list.
    /// </summary>
    private async Task ToggleOptionAsync(FSComboBoxItem option, bool selected)
    {
        if (option.Disabled || !DependencyActive)
        {
            return;
        }

        var values = SelectedValues.ToList();
        if (selected && !values.Contains(option.Value, StringComparer.OrdinalIgnoreCase))
        {
            values.Add(option.Value);
        }
        else if (!selected)
        {
            values.RemoveAll(value => value.Equals(option.Value, StringComparison.OrdinalIgnoreCase));
        }

        await SetSelectionAsync(values, option.Value);
        if (Mode == "tag")
        {
            _focusMenu = "first";
        }
    }

    /// <summary>
    /// SetSelectionAsync ignores the change when the dependency is inactive, but the menu is still
    /// closed and focus still returns to the trigger.
    /// </summary>
    private async Task RemoveTagAsync(string value)
    {
        await SetSelectionAsync([.. SelectedValues.Where(item => !item.Equals(value, StringComparison.OrdinalIgnoreCase))], value);
        _open = false;
        await FocusTriggerAsync();
    }

    /// <summary>
    /// Writes the parameter properties directly, so the new selection renders immediately even
    /// before the parent rebinds. Example: check mode, values A and B, separator ";" gives
    /// ValoresComponente "A;B" and ValorComponente "A". The callbacks then fire in a fixed order,
    /// list first and the full change record last.
    /// </summary>
    private async Task SetSelectionAsync(IReadOnlyList<string> values, string selected)
    {
        if (!DependencyActive)
        {
            return;
        }

        _touched = true;
        ValoresSelecionados = values;
        ValoresComponente = Mode == "select"
            ? values.FirstOrDefault()
            : string.Join(ResolvedSeparator, values);
        ValorComponente = values.FirstOrDefault();

        // Raising the change for this field also reaches ValidateField, which refreshes the
        // required message before the callbacks run.
        _registeredContext?.NotifyFieldChanged(_validationField);

        // Copied into a read-only array so every callback receives the same snapshot, whatever
        // later happens to the passed list.
        var selectedValues = Array.AsReadOnly(values.ToArray());
        var accepted = ValoresComponente;
        var first = ValorComponente;
        var selection = new FSSelectionChange(
            selected,
            selectedValues,
            Array.AsReadOnly(selectedValues
                .Select(value => FindOption(value)?.Texto ?? value)
                .ToArray()));

        await ValoresSelecionadosChanged.InvokeAsync(selectedValues);
        await ValoresComponenteChanged.InvokeAsync(accepted);
        await ValorComponenteChanged.InvokeAsync(first);
        await OnClientChange.InvokeAsync(accepted);
        await OnClientSelect.InvokeAsync(selected);
        await OnSelectionChanged.InvokeAsync(selection);
    }
    /// <summary>
    /// Runs before base assignment, so it can see which values the parent supplied. When only a
    /// string parameter arrives, the other sources are cleared. Example: after the user picks A,
    /// internal ValoresSelecionados is ["A"]; the parent then passes ValoresComponente "B", the
    /// list is cleared, and BuildSelectedValues reads "B".
    /// </summary>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        if (parameters.TryGetValue<IReadOnlyList<string>?>(nameof(ValoresSelecionados), out _))
        {
            _usesSelectedValues = true;
        }

        if (!_usesSelectedValues)
        {
            if (parameters.TryGetValue<string?>(nameof(ValoresComponente), out _))
            {
                ValoresSelecionados = null;
                ValorComponente = null;
            }
            else if (parameters.TryGetValue<string?>(nameof(ValorComponente), out _))
            {
                ValoresSelecionados = null;
                ValoresComponente = null;
            }
        }

        return base.SetParametersAsync(parameters);
    }

    /// <summary>
    /// The menu is forced closed whenever the dependency is inactive. Validation registration is
    /// rechecked on every parameter set because the cascading context or the expressions may
    /// change.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!DependencyActive)
        {
            _open = false;
        }

        RegisterFormValidation();
    }

    /// <summary>
    /// Runs after every render, not only the first, and re-sends choiceInitialize each time with
    /// the same reference and registration key. _disposed is checked again after the await because
    /// disposal can happen while the call is pending.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed || Services.GetService(typeof(IJSRuntime)) is not IJSRuntime runtime)
        {
            return;
        }

        _choiceReference ??= DotNetObjectReference.Create(this);
        _clientInitialized = true;
        await runtime.InvokeVoidAsync(
            "MIVEMEX_Core.choiceInitialize",
            Token,
            SelectId,
            "combo",
            _choiceReference,
            _choiceRegistration);
        if (_disposed)
        {
            return;
        }
        await runtime.InvokeAsync<bool>("MIVEMEX_Core.initializeCompositeValidation", Token, SelectId, SelectId + "_validation");
        if (!_open || _focusMenu is null)
        {
            return;
        }

        // The pending focus is taken and cleared before the call, so a re-render during the await
        // cannot send it twice.
        var focusMenu = _focusMenu;
        _focusMenu = null;
        await runtime.InvokeVoidAsync("MIVEMEX_Core.choiceFocusMenu", Token, focusMenu == "last");
    }

    /// <summary>
    /// Refreshes when the dependency state changes. An inactive field then loses its required
    /// message, since RefreshValidation adds one only while DependencyActive is true.
    /// </summary>
    protected override Task OnDependencyStateChangedAsync()
    {
        RefreshValidation();
        return Task.CompletedTask;
    }
    private void RegisterFormValidation()
    {
        // Without any expression, the field falls back to this component instance with the name
        // ValoresComponente. FieldIdentifier equality compares model and field name, so rebuilding
        // the same expression does not cause a resubscribe.
        var identifier = ValoresSelecionadosExpression is not null
            ? FieldIdentifier.Create(ValoresSelecionadosExpression)
            : ValoresComponenteExpression is not null
                ? FieldIdentifier.Create(ValoresComponenteExpression)
                : ValorComponenteExpression is not null
                    ? FieldIdentifier.Create(ValorComponenteExpression)
                    : new FieldIdentifier(this, nameof(ValoresComponente));

        if (!ReferenceEquals(FormContext, _registeredContext) || !identifier.Equals(_validationField))
        {
            DetachFormValidation();
            _registeredContext = FormContext;
            _validationField = identifier;

            if (_registeredContext is not null)
            {
                _validationMessages = new ValidationMessageStore(_registeredContext);
                _registeredContext.OnValidationRequested += ValidateForm;
                _registeredContext.OnFieldChanged += ValidateField;
            }
        }

        if (_validationRequested)
        {
            RefreshValidation();
        }
    }

    /// <summary>
    /// Form-wide validation marks the field as requested, so later parameter sets keep its message
    /// current.
    /// </summary>
    private void ValidateForm(object? sender, ValidationRequestedEventArgs args)
    {
        _validationRequested = true;
        RefreshValidation();
    }

    /// <summary>
    /// Every field change in the form raises this event. Changes to other fields are ignored.
    /// </summary>
    private void ValidateField(object? sender, FieldChangedEventArgs args)
    {
        if (!args.FieldIdentifier.Equals(_validationField))
        {
            return;
        }

        _validationRequested = true;
        RefreshValidation();
    }

    /// <summary>
    /// No store means no form context, so nothing happens. The store and the context are set
    /// together in RegisterFormValidation and cleared together in DetachFormValidation. Clearing
    /// before adding keeps at most one message, and the notification lets validation displays
    /// update.
    /// </summary>
    private void RefreshValidation()
    {
        if (_validationMessages is null)
        {
            return;
        }

        _validationMessages.Clear();
        if (DependencyActive && Obrigatoria && !HasValue)
        {
            _validationMessages.Add(_validationField, Localizer["common.required"]);
        }

        _registeredContext!.NotifyValidationStateChanged();
    }

    /// <summary>
    /// Unsubscribes and clears this field's messages on the old context, then notifies it so stale
    /// messages disappear before a new context is attached or the component goes away.
    /// </summary>
    private void DetachFormValidation()
    {
        if (_registeredContext is null)
        {
            return;
        }

        _registeredContext.OnValidationRequested -= ValidateForm;
        _registeredContext.OnFieldChanged -= ValidateField;
        _validationMessages?.Clear();
        _registeredContext.NotifyValidationStateChanged();
        _validationMessages = null;
        _registeredContext = null;
        _validationRequested = false;
    }

    /// <summary>
    /// Repeated calls return early. The client teardown starts here without being awaited, and its
    /// task is kept for DisposeAsync.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DetachFormValidation();
        _clientDisposal = DisposeClientAsync();
    }

    /// <summary>
    /// Calls the client only if initialization was sent at least once. Disconnect,
    /// invalid-operation and cancellation errors are swallowed, and the finally block always
    /// disposes the .NET reference.
    /// </summary>
    private async Task DisposeClientAsync()
    {
        try
        {
            if (_clientInitialized
                && Services.GetService(typeof(IJSRuntime)) is IJSRuntime runtime)
            {
                await runtime.InvokeVoidAsync("MIVEMEX_Core.choiceDispose", Token, _choiceRegistration);
            }
        }
        catch (Exception exception) when (exception is JSDisconnectedException
            or InvalidOperationException or TaskCanceledException)
        {
        }
        finally
        {
            _choiceReference?.Dispose();
        }
    }

    /// <summary>
    /// On a second call Dispose does nothing, so this returns the teardown task stored by the first
    /// call, or a completed task if none was started.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return new ValueTask(_clientDisposal ?? Task.CompletedTask);
    }
}
