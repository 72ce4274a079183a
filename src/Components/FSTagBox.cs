/*
 * Renders a tag-picking field inside FSFieldLayout. It shows chips, or joined text, for the
 * current tags, along with a hidden input that holds them joined by a separator, a combobox text
 * input, and a suggestion list. The list merges static options, remote provider results and
 * remembered selections. Typing goes through InputChangedAsync, which debounces, queries
 * OptionProvider and cancels older searches; keys relayed from script through TagKeyAsync move the
 * active suggestion or add and remove tags. Each add or remove rebuilds ValoresComponente,
 * re-serializes ValorComponente and raises the change callbacks, with OnClientSelect after adds.
 * OnParametersSet re-parses an incoming serialized value only when it or the separator differs
 * from what the component last produced, and it wires a cascading EditContext for the
 * required-field message. After each render the script side is initialized and native validity is
 * synced; disposal detaches validation and releases the script registration.
 */
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using MIVEMEX.Core.Security;
using MIVEMEX.Core.Selection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;

namespace MIVEMEX.Core.Components;

/// <summary>
/// TagBox corporativo: seleciona tags pré-definidas, local ou remotamente, permite
/// digitação rápida e serializa a coleção com separador, preservando os contratos legados.
/// </summary>
public class FSTagBox : FSComponentBase, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Every script call resolves IJSRuntime through GetService, so the call is skipped rather than
    /// failing when no runtime is registered.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IFSLocalizer Localizer { get; set; } = null!;
    [Parameter] public int ID_Componente { get; set; }
    /// <summary>
    /// Static options. In AvailableOptions they come before remote and remembered options, so they
    /// win when a Value repeats, compared case-insensitively.
    /// </summary>
    [Parameter] public IReadOnlyList<FSOption> Opcoes { get; set; } = Array.Empty<FSOption>();
    /// <summary>
    /// The authoritative tag list. The component never mutates it; add, remove and parse each
    /// assign a new array.
    /// </summary>
    [Parameter] public IReadOnlyList<string> ValoresComponente { get; set; } = Array.Empty<string>();
    [Parameter] public int IDComponentePai { get; set; }
    [Parameter] public string? ComponenteFilho { get; set; }
    /// <summary>
    /// When non-null and different from the last value the component wrote or parsed,
    /// OnParametersSet splits it and replaces ValoresComponente.
    /// </summary>
    [Parameter] public string? ValorComponente { get; set; }
    [Parameter, Description("Recebe o valor serializado com Separador ao adicionar/remover tags. Permite bind-ValorComponente sem abandonar a colecao tipada.")]
    public EventCallback<string?> ValorComponenteChanged { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> ValoresComponenteChanged { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> OnClientChange { get; set; }
    [Parameter, Description("Após adicionar uma tag, recebe Value e snapshot Tags da coleção resultante. Executa após os bindings e OnClientChange; remoções/duplicatas não disparam seleção.")]
    public EventCallback<FSTagBoxSelection> OnClientSelect { get; set; }
    [CascadingParameter] private EditContext? FormContext { get; set; }
    [Parameter] public Expression<Func<IReadOnlyList<string>>>? ValoresComponenteExpression { get; set; }
    [Parameter] public Expression<Func<string?>>? ValorComponenteExpression { get; set; }
    [Parameter] public bool Obrigatoria { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? TextoAjudaSugestoes { get; set; }
    /// <summary>
    /// Zero or negative means no limit, because AtLimit requires MaxTags &gt; 0.
    /// </summary>
    [Parameter] public int MaxTags { get; set; }
    /// <summary>
    /// When false, AddAsync accepts only text matching an existing option's Value or Text, and the
    /// quick-create button is never offered.
    /// </summary>
    [Parameter] public bool PermitirNovasTags { get; set; } = true;
    [Parameter] public IFSOptionProvider? OptionProvider { get; set; }
    [Parameter] public string? ContextoBusca { get; set; }
    /// <summary>
    /// Negative values are treated as zero. Shorter input skips the provider and clears remote
    /// results.
    /// </summary>
    [Parameter] public int MinimoCaracteresBusca { get; set; } = 2;
    /// <summary>
    /// Clamped to 1..100 wherever it is used: rendering, visible filtering and the search request.
    /// </summary>
    [Parameter] public int LimiteSugestoes { get; set; } = 8;
    /// <summary>
    /// Negative values are treated as zero, so the search starts immediately.
    /// </summary>
    [Parameter] public int DebounceMs { get; set; } = 300;
    [Parameter] public bool PermitirCriacaoRapida { get; set; } = true;
    [Parameter] public bool AgruparSugestoes { get; set; }
    [Parameter] public bool CoresAutomaticas { get; set; } = true;
    [Parameter] public IReadOnlyDictionary<string, string>? CoresTags { get; set; }
    [Parameter] public string CorTagPadrao { get; set; } = "#0d6efd";
    [Parameter] public string CorTextoTagPadrao { get; set; } = "#fff";
    [Parameter] public string? ClasseCssTag { get; set; }
    [Parameter, Description("Separador do valor serializado. Vazio/nulo utiliza ponto e virgula; a leitura tambem aceita virgula e ponto e virgula legados.")]
    public string Separador { get; set; } = ";";
    [Parameter, Description("Tag renderiza chips; Text renderiza rotulos concatenados. Badge permanece como modo Core compativel.")]
    public string TagModo { get; set; } = "Tag";
    [Parameter, Description("Alias legado: quando preenchido, tem precedencia sobre TagModo, como no WebForms.")]
    public string? TagMogo { get; set; }

    /// <summary>
    /// Filtered out of AdditionalAttributes so splatted attributes cannot replace the root's id,
    /// class or token attribute written before them.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase) { "id", "class", "data-fs-tagbox" };

    /// <summary>
    /// The EditContext whose events are currently subscribed. It is compared with FormContext on
    /// every parameter set to decide whether to re-subscribe.
    /// </summary>
    private EditContext? _registeredContext;
    private ValidationMessageStore? _validationMessages;
    private FieldIdentifier _validationField;
    /// <summary>
    /// Set once the form or this field asks for validation. From then on, parameter changes refresh
    /// the message directly.
    /// </summary>
    private bool _validationRequested;
    /// <summary>
    /// The last message sent to setFieldValidity. It starts as null, so the first render always
    /// sends, even an empty message.
    /// </summary>
    private string? _lastNativeMessage;
    private string? _input;
    private bool _open;
    private bool _disposed;
    private bool _clientInitialized;
    /// <summary>
    /// Created once and reused across renders. Released in DisposeClientAsync.
    /// </summary>
    private DotNetObjectReference<FSTagBox>? _reference;
    /// <summary>
    /// Identifies the latest search. A finishing search compares its own source with this field by
    /// reference to learn whether it is still current.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    private IFSOptionProvider? _lastProvider;
    private string? _lastContext;
    /// <summary>
    /// False only before the first OnParametersSet, so the provider/context reset is skipped on the
    /// initial pass.
    /// </summary>
    private bool _providerKnown;
    private bool _searching;
    private bool _searchFailed;
    /// <summary>
    /// Together with the next field, records what the component last parsed or produced. This
    /// separates a real external ValorComponente change from the echo of its own notification.
    /// </summary>
    private string? _lastCompatibilityValue;
    private string? _lastCompatibilitySeparator;
    /// <summary>
    /// Script cleanup started by Dispose; DisposeAsync returns it.
    /// </summary>
    private Task? _clientDisposal;
    /// <summary>
    /// Index into EnabledOptions, not VisibleOptions; -1 means no active option.
    /// </summary>
    private int _activeIndex = -1;
    /// <summary>
    /// Per-instance key passed to both choiceInitialize and choiceDispose, so both calls name the
    /// same registration.
    /// </summary>
    private readonly string _choiceRegistration = Guid.NewGuid().ToString("N");
    private IReadOnlyList<FSOption> _remoteOptions = Array.Empty<FSOption>();
    /// <summary>
    /// Options chosen by the user, remembered so chip text and color survive when remote results
    /// change. OnParametersSet prunes keys that are no longer among the values.
    /// </summary>
    private readonly Dictionary<string, FSOption> _selectedOptions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sequence numbers are fixed literals, and loop bodies reuse the same numbers on each
    /// iteration, which keeps the render diff stable.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FSFieldLayout>(0);
        builder.AddComponentParameter(1, "DependencyToken", FieldDependencyToken);
        builder.AddComponentParameter(2, "DependencyChildren", FieldDependencyChildren);
        builder.AddComponentParameter(3, "DependencyValues", FieldDependencyValues);
        builder.AddComponentParameter(4, "DependencyResponse", FieldDependencyResponse);
        builder.AddComponentParameter(5, "DependencyEnabled", (bool?)DependencyActive);
        builder.AddComponentParameter(6, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
        builder.AddComponentParameter(7, "Id", InputId);
        builder.AddComponentParameter(8, "ContainerId", ContainerId);
        builder.AddComponentParameter(9, "IDComponentePai", IDComponentePai);
        builder.AddComponentParameter(10, "TextoComponente", TextoComponente);
        builder.AddComponentParameter(11, "Obrigatoria", Obrigatoria);
        builder.AddComponentParameter(12, "ContainerCssClass", ContainerCssClass);
        builder.AddComponentParameter(13, "RowCssClass", RowCssClass);
        builder.AddComponentParameter(14, "LabelColumnCssClass", LabelColumnCssClass);
        builder.AddComponentParameter(15, "InputColumnCssClass", InputColumnCssClass);
        builder.AddComponentParameter(16, "LabelCssClass", LabelCssClass);
        builder.AddComponentParameter(17, "PosicaoTitulo", PosicaoTitulo);
        builder.AddComponentParameter(18, "Hidden", Hidden);
        builder.AddComponentParameter(19, "HiddenStyle", HiddenStyle);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(21, "div");
            content.AddAttribute(22, "id", RootId);
            content.AddAttribute(23, "class", "fs-tagbox position-relative");
            content.AddAttribute(24, "data-fs-tagbox", ComponentToken);
            content.AddAttribute(25, "data-max-tags", MaxTags);
            content.AddAttribute(26, "data-allow-new", PermitirNovasTags.ToString().ToLowerInvariant());
            content.AddAttribute(27, "data-separator", ResolvedSeparator);
            content.AddAttribute(28, "data-min-search", Math.Max(0, MinimoCaracteresBusca));
            content.AddAttribute(29, "data-limit", Math.Clamp(LimiteSugestoes, 1, 100));
            content.AddAttribute(30, "data-tag-mode", ResolvedTagMode);
            content.AddAttribute(31, "data-auto-colors", CoresAutomaticas.ToString().ToLowerInvariant());
            // Added after the fixed attributes; ReservedAttributes is filtered out first so none
            // of those keys can take over.
            content.AddMultipleAttributes(32, SafeAdditionalAttributes);

            // The hidden input carries the serialized value for plain form posts. Its required,
            // aria and data-val attributes disappear when not required, because Blazor omits null
            // and false attribute values.
            content.OpenElement(33, "input");
            content.AddAttribute(34, "type", "hidden");
            content.AddAttribute(35, "id", HiddenId);
            content.AddAttribute(36, "name", HiddenId);
            content.AddAttribute(37, "value", SerializedValue);
            content.AddAttribute(38, "required", Obrigatoria);
            content.AddAttribute(39, "aria-describedby", FeedbackReference);
            content.AddAttribute(40, "data-val-required", RequiredAttribute);
            content.CloseElement();

            content.OpenElement(42, "div");
            content.AddAttribute(43, "class", ShellCssClass);
            content.AddAttribute(44, "aria-describedby", FeedbackReference);

            content.OpenElement(45, "div");
            content.AddAttribute(46, "id", ChipsId);
            // The muted class applies only to empty text mode. Otherwise a null is concatenated
            // and only the trailing space remains.
            content.AddAttribute(47, "class", "d-flex flex-wrap gap-2 align-items-center " + (IsTextMode && !HasValue ? "text-secondary" : null));
            if (IsTextMode)
            {
                // Text mode always joins labels with ", ", independent of Separador.
                content.AddContent(48, string.Join(", ", ValoresComponente.Select(TagText)));
            }
            else
            {
                foreach (var tag in ValoresComponente)
                {
                    content.OpenElement(49, "span");
                    content.AddAttribute(50, "class", "badge d-inline-flex align-items-center gap-2 " + ClasseCssTag);
                    content.AddAttribute(51, "style", TagStyle(tag));
                    content.AddContent(52, TagText(tag));
                    content.OpenElement(54, "button");
                    content.AddAttribute(55, "type", "button");
                    content.AddAttribute(56, "class", "fs-tagbox-tag-remove border-0 bg-transparent text-reset p-0");
                    content.AddAttribute(57, "aria-label", Localizer.Get("selectbox.remove", "Remover") + " " + tag);
                    // The lambda captures the current loop's tag, so each button removes its own
                    // tag.
                    content.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(tag)));
                    content.AddContent(59, "×");
                    content.CloseElement();
                    content.CloseElement();
                }
            }
            content.CloseElement();

            content.OpenElement(61, "input");
            content.AddAttribute(62, "id", InputId);
            content.AddAttribute(63, "name", InputId);
            content.AddAttribute(64, "class", "border-0 shadow-none w-100 p-0 bg-transparent fs-tagbox-input");
            content.AddAttribute(65, "value", _input);
            // The visible input is marked required only while no tag exists, so browser validation
            // stops flagging it once a tag is added.
            content.AddAttribute(66, "required", Obrigatoria && !HasValue);
            content.AddAttribute(67, "aria-invalid", Obrigatoria && !HasValue ? "true" : null);
            content.AddAttribute(68, "aria-describedby", FeedbackReference);
            content.AddAttribute(69, "autocomplete", "off");
            content.AddAttribute(70, "spellcheck", "false");
            content.AddAttribute(71, "data-toggle-ids", ComponenteFilho);
            content.AddAttribute(72, "placeholder", ResolvedPlaceholder);
            content.AddAttribute(73, "role", "combobox");
            content.AddAttribute(74, "aria-autocomplete", "list");
            content.AddAttribute(75, "aria-expanded", _open ? "true" : "false");
            content.AddAttribute(76, "aria-activedescendant", ActiveOptionId);
            content.AddAttribute(77, "aria-controls", SuggestionsId);
            // No keydown handler is bound here. Keyboard handling arrives through the JS-invokable
            // TagKeyAsync.
            content.AddAttribute(78, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, InputChangedAsync));
            content.AddAttribute(79, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OpenSuggestionsAsync));
            content.CloseElement();
            content.CloseElement();

            if (Obrigatoria)
            {
                content.OpenElement(80, "div");
                content.AddAttribute(81, "id", FeedbackId);
                content.AddAttribute(82, "class", FeedbackCssClass);
                content.AddContent(83, FeedbackText);
                content.CloseElement();
            }

            content.OpenElement(84, "div");
            content.AddAttribute(85, "id", SuggestionsId);
            // The list element is always rendered, so aria-controls has a target; it is only
            // hidden when closed or when nothing matches.
            content.AddAttribute(86, "class", "list-group shadow-sm mt-2 fs-tagbox-suggestions " + (!_open || VisibleOptions.Count == 0 ? "d-none" : null));
            content.AddAttribute(87, "style", "position:absolute;left:0;right:0;z-index:1080;max-height:240px;overflow:auto;");
            content.AddAttribute(88, "role", "listbox");
            content.AddAttribute(89, "aria-label", Localizer.Get("tagbox.suggestions", "Sugestoes de tags"));
            // Without grouping, every option falls into one group with an empty key, so no header
            // is drawn. With grouping, options lacking a Group share that unlabeled group.
            foreach (var group in VisibleOptions.GroupBy(o => AgruparSugestoes ? o.Group ?? string.Empty : string.Empty))
            {
                if (AgruparSugestoes && !string.IsNullOrWhiteSpace(group.Key))
                {
                    content.OpenElement(90, "div");
                    content.AddAttribute(91, "class", "list-group-item py-1 small fw-semibold text-secondary");
                    content.AddAttribute(92, "role", "presentation");
                    content.AddContent(93, group.Key);
                    content.CloseElement();
                }

                foreach (var option in group)
                {
                    content.OpenElement(94, "button");
                    content.AddAttribute(95, "type", "button");
                    content.AddAttribute(96, "class", "list-group-item list-group-item-action d-flex align-items-center gap-2");
                    // Ids come from a hash of the value, so values with spaces or symbols still
                    // produce valid, stable element ids.
                    content.AddAttribute(97, "id", OptionId(option.Value));
                    content.AddAttribute(98, "role", "option");
                    // Matching is by id because ActiveOptionId indexes EnabledOptions while this
                    // loop walks VisibleOptions, which may include disabled entries.
                    content.AddAttribute(99, "aria-selected", ActiveOptionId == OptionId(option.Value) ? "true" : "false");
                    content.AddAttribute(100, "disabled", option.Disabled);
                    // Disabled options render the disabled attribute, and AddAsync also rejects
                    // them.
                    content.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddAsync(option.Value)));
                    content.OpenElement(102, "span");
                    content.AddAttribute(103, "class", "rounded-circle d-inline-block");
                    content.AddAttribute(104, "style", OptionColorStyle(option));
                    content.AddAttribute(105, "aria-hidden", "true");
                    content.CloseElement();
                    content.OpenElement(107, "span");
                    content.AddContent(108, option.Text);
                    content.CloseElement();
                    content.CloseElement();
                }
            }
            content.CloseElement();

            // Shown only while the list is open and CanQuickCreate holds. AddAsync trims the
            // captured input.
            if (_open && CanQuickCreate)
            {
                content.OpenElement(109, "button");
                content.AddAttribute(110, "type", "button");
                content.AddAttribute(111, "class", "btn btn-sm btn-outline-primary mt-2");
                content.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddAsync(_input)));
                content.AddContent(113, Localizer.Get("tagbox.create", "Criar tag"));
                content.AddContent(114, " \"");
                content.AddContent(115, _input);
                content.AddContent(116, "\"");
                content.CloseElement();
            }

            if (_searching)
            {
                content.OpenElement(117, "div");
                content.AddAttribute(118, "class", "form-text");
                content.AddAttribute(119, "role", "status");
                content.AddContent(120, Localizer.Get("tagbox.searching", "Buscando..."));
                content.CloseElement();
            }

            if (_searchFailed)
            {
                content.OpenElement(121, "div");
                content.AddAttribute(122, "class", "form-text text-danger");
                content.AddContent(123, Localizer.Get("tagbox.search_failed", "Nao foi possivel buscar sugestoes."));
                content.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(TextoAjudaSugestoes))
            {
                content.OpenElement(124, "div");
                // The help text stays in the markup but is hidden once at least one tag exists.
                content.AddAttribute(125, "class", "form-text fs-tagbox-help " + (ValoresComponente.Count > 0 ? "d-none" : null));
                content.AddContent(126, TextoAjudaSugestoes);
                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private string RootId => $"TBTAG_ROOT_{ComponentToken}";

    /// <summary>
    /// Uses the first 16 hex characters of SHA-256 over the UTF-8 value. Values that differ only in
    /// case get different ids.
    /// </summary>
    private string OptionId(string value) => $"{SuggestionsId}_{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16]}";

    /// <summary>
    /// Disabled options are excluded, so arrow navigation skips them. The list is recomputed on
    /// every access.
    /// </summary>
    private IReadOnlyList<FSOption> EnabledOptions =>
        VisibleOptions.Where(option => !option.Disabled).ToArray();

    /// <summary>
    /// Null when the list is closed or when the index no longer fits, for example after a new
    /// search returned fewer options.
    /// </summary>
    private string? ActiveOptionId =>
        _open && _activeIndex >= 0 && _activeIndex < EnabledOptions.Count
            ? OptionId(EnabledOptions[_activeIndex].Value)
            : null;

    /// <summary>
    /// Focusing replays the current text through InputChangedAsync. That reopens the list, clears
    /// the active index and may start a new search.
    /// </summary>
    private async Task OpenSuggestionsAsync()
    {
        await InputChangedAsync(new ChangeEventArgs { Value = _input });
    }

    [JSInvokable]
    public Task CloseSuggestionsAsync(bool restore = false)
    {
        // Already closed with no search running means there is nothing to change, so no re-render
        // is queued.
        if (_disposed || (!_open && !_searching)) return Task.CompletedTask;
        _open = false;
        _activeIndex = -1;
        // Cancels a pending debounce or provider call so its results are not applied after
        // closing.
        _searchCancellation?.Cancel();
        _searching = false;
        // InvokeAsync is used because this method is entered from script, outside the renderer's
        // own event dispatch.
        return InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task TagKeyAsync(string key)
    {
        // Keys are ignored when the component is disposed or its dependency is inactive.
        if (_disposed || !DependencyActive) return;
        if (key == "Escape")
        {
            await CloseSuggestionsAsync();
            return;
        }

        if (key is "ArrowDown" or "ArrowUp" or "Home" or "End")
        {
            _open = true;
            var count = EnabledOptions.Count;
            // With 3 enabled options: ArrowDown from -1 gives 0, and from 2 wraps to 0. ArrowUp
            // from 0 or -1 gives 2. Home gives 0 and End gives 2. With none, the index becomes -1.
            _activeIndex = count == 0 ? -1 : key switch
            {
                "Home" => 0,
                "End" => count - 1,
                "ArrowDown" => (_activeIndex + 1) % count,
                _ when _activeIndex <= 0 => count - 1,
                _ => _activeIndex - 1
            };
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Enter picks the highlighted suggestion. Any other key, including Enter with nothing
        // highlighted, goes to HandleKeyDown for Backspace removal or committing typed text.
        if (key == "Enter" && ActiveOptionId is not null)
        {
            await AddAsync(EnabledOptions[_activeIndex].Value);
        }
        else
        {
            await HandleKeyDown(new KeyboardEventArgs { Key = key });
        }
        await InvokeAsync(StateHasChanged);
    }

    private async Task FocusInputAsync()
    {
        // Does nothing until OnAfterRenderAsync has initialized the script side, or when no
        // runtime is available.
        if (!_clientInitialized || Services.GetService(typeof(IJSRuntime)) is not IJSRuntime runtime)
            return;
        await runtime.InvokeVoidAsync("MIVEMEX_Core.choiceFocus", RootId, InputId);
    }

    /// <summary>
    /// Every element id below is built from this token, so ids stay consistent across renders of
    /// the same ID_Componente.
    /// </summary>
    private string ComponentToken => ResolveComponentToken(ID_Componente);
    private string ContainerId => $"componente_{ComponentToken}";
    private string HiddenId => $"TBTAG_VALUE_{ComponentToken}";
    private string InputId => $"TBTAG_INPUT_{ComponentToken}";
    private string ChipsId => $"TBTAG_CHIPS_{ComponentToken}";
    private string SuggestionsId => $"TBTAG_LIST_{ComponentToken}";
    private string FeedbackId => $"{InputId}_Feedback";
    private string? FeedbackReference => Obrigatoria ? FeedbackId : null;
    private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;
    /// <summary>
    /// The placeholder shows only while no tags are selected; the fallback text comes from the
    /// localizer.
    /// </summary>
    private string ResolvedPlaceholder =>
        ValoresComponente.Count == 0
            ? (string.IsNullOrWhiteSpace(Placeholder) ? Localizer.Get("tagbox.placeholder", "Adicione uma tag") : Placeholder)
            : string.Empty;

    /// <summary>
    /// A non-blank TagMogo overrides TagModo. The value is trimmed and lower-cased, so " TEXT "
    /// becomes "text"; blank or unknown values become "tag".
    /// </summary>
    private string ResolvedTagMode
    {
        get
        {
            var source = string.IsNullOrWhiteSpace(TagMogo) ? TagModo : TagMogo;
            return source?.Trim().ToLowerInvariant() switch
            {
                "text" => "text",
                "badge" => "badge",
                _ => "tag"
            };
        }
    }

    private bool IsTextMode => ResolvedTagMode == "text";

    /// <summary>
    /// Empty or null falls back to ";". Example: ["a","b"] with "|" serializes as "a|b".
    /// </summary>
    private string ResolvedSeparator => string.IsNullOrEmpty(Separador) ? ";" : Separador;
    private string SerializedValue => string.Join(ResolvedSeparator, ValoresComponente);
    private bool HasValue => ValoresComponente.Count > 0;
    /// <summary>
    /// With MaxTags 3 and three tags this is true, and both AddAsync and HandleKeyDown stop adding.
    /// </summary>
    private bool AtLimit => MaxTags > 0 && ValoresComponente.Count >= MaxTags;
    /// <summary>
    /// The validity classes apply only to required fields: is-valid with tags, is-invalid without.
    /// </summary>
    private string ShellCssClass => "form-control p-2 fs-tagbox-shell" + (Obrigatoria ? (HasValue ? " is-valid" : " is-invalid") : string.Empty);
    private string FeedbackCssClass => HasValue ? "valid-feedback" : "invalid-feedback";
    private string FeedbackText => HasValue ? Localizer.Get("common.valid", "Valido.") : Localizer["common.required"];

    /// <summary>
    /// Null when no extra attributes were passed; AddMultipleAttributes then adds nothing.
    /// </summary>
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes =>
        AdditionalAttributes?
            .Where(attribute => !ReservedAttributes.Contains(attribute.Key))
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Merge order is static, then remote, then remembered. For each Value, compared
    /// case-insensitively, the first occurrence is kept.
    /// </summary>
    private IReadOnlyList<FSOption> AvailableOptions =>
        Opcoes.Concat(_remoteOptions).Concat(_selectedOptions.Values)
            .GroupBy(option => option.Value, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

    /// <summary>
    /// Already-selected values are excluded. Non-blank input filters by substring on Value or Text,
    /// using the untrimmed input. The result is capped at the clamped limit.
    /// </summary>
    private IReadOnlyList<FSOption> VisibleOptions =>
        AvailableOptions
            .Where(option => !ValoresComponente.Contains(option.Value, StringComparer.OrdinalIgnoreCase))
            .Where(option => string.IsNullOrWhiteSpace(_input)
                || option.Value.Contains(_input, StringComparison.OrdinalIgnoreCase)
                || option.Text.Contains(_input, StringComparison.OrdinalIgnoreCase))
            .Take(Math.Clamp(LimiteSugestoes, 1, 100))
            .ToArray();

    /// <summary>
    /// Offered only when the trimmed input matches no known Value or Text. Example: typing "Urgent"
    /// with an option whose Text is "urgent" hides the button.
    /// </summary>
    private bool CanQuickCreate =>
        PermitirNovasTags
        && PermitirCriacaoRapida
        && !string.IsNullOrWhiteSpace(_input)
        && !AtLimit
        && !AvailableOptions.Any(option =>
            string.Equals(option.Value, _input.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(option.Text, _input.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every call first cancels and disposes the previous search, so at most one search source is
    /// live.
    /// </summary>
    private async Task InputChangedAsync(ChangeEventArgs args)
    {
        if (_disposed || !DependencyActive) return;
        _open = true;
        _activeIndex = -1;
        _searchFailed = false;
        _input = args.Value?.ToString() ?? string.Empty;
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = null;

        // With no provider, or input shorter than the minimum, no search runs and stale remote
        // results are cleared.
        if (OptionProvider is null || (_input?.Length ?? 0) < Math.Max(0, MinimoCaracteresBusca))
        {
            _remoteOptions = Array.Empty<FSOption>();
            _searching = false;
            return;
        }

        // The term and source are captured locally so later checks can tell whether this search is
        // still the current one.
        var term = _input;
        var source = new CancellationTokenSource();
        var cancellationToken = source.Token;
        _searchCancellation = source;
        _searching = true;
        _searchFailed = false;

        try
        {
            // Debounce: a keystroke inside the window cancels this token, and the resulting
            // OperationCanceledException is swallowed below.
            await Task.Delay(Math.Max(0, DebounceMs), cancellationToken);
            var results = await OptionProvider.SearchAsync(
                new(term, Math.Clamp(LimiteSugestoes, 1, 100), ContextoBusca),
                cancellationToken);

            // Results apply only if the component is alive, the list is still open, this is the
            // latest search and the input has not changed since.
            if (!_disposed && _open && ReferenceEquals(_searchCancellation, source) && _input == term)
            {
                _remoteOptions = results;
                _activeIndex = -1;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelamento representa digitação mais recente, não falha de negócio.
        }
        catch
        {
            // A failure is reported only for the latest search with unchanged input; errors from
            // superseded searches are dropped.
            if (ReferenceEquals(_searchCancellation, source) && _input == term)
            {
                _remoteOptions = Array.Empty<FSOption>();
                _searchFailed = true;
            }
        }
        finally
        {
            // Only the latest search clears the flag, so an older cancelled search finishing late
            // cannot hide the indicator of a newer one.
            if (ReferenceEquals(_searchCancellation, source)) _searching = false;
        }
    }

    private async Task HandleKeyDown(KeyboardEventArgs args)
    {
        if (!DependencyActive) return;
        // Backspace in an empty input removes the last tag, mirroring chip-style editors.
        if (args.Key == "Backspace" && string.IsNullOrEmpty(_input) && ValoresComponente.Count > 0)
        {
            await RemoveAsync(ValoresComponente.Last());
            return;
        }

        // Enter, comma and semicolon commit the trimmed input regardless of Separador. Blank input
        // or a full list does nothing.
        if (args.Key is not ("Enter" or "," or ";") || string.IsNullOrWhiteSpace(_input) || AtLimit) return;
        await AddAsync(_input.Trim());
    }

    private async Task AddAsync(string? value)
    {
        if (!DependencyActive) return;
        if (string.IsNullOrWhiteSpace(value) || AtLimit) return;
        value = value.Trim();
        // Typed text matches an option by Value or Text, case-insensitively. Example: with Value
        // "vip" and Text "Cliente VIP", typing "cliente vip" stores "vip".
        var option = AvailableOptions.FirstOrDefault(o =>
            string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase)
            || string.Equals(o.Text, value, StringComparison.OrdinalIgnoreCase));
        // Disabled options are rejected. Unknown text is rejected when new tags are not allowed.
        if (option?.Disabled == true || (!PermitirNovasTags && option is null)) return;
        value = option?.Value ?? value;
        // A duplicate only clears the input; there is no notification and no OnClientSelect.
        if (ValoresComponente.Contains(value, StringComparer.OrdinalIgnoreCase)) { _input = null; return; }
        // Remembering the option keeps its text and color after remote results change.
        if (option is not null) _selectedOptions[value] = option;
        ValoresComponente = [.. ValoresComponente, value];
        // The snapshot is taken before callbacks run, so handlers see the list as it was after
        // this add.
        var selection = new FSTagBoxSelection(value, ValoresComponente);
        _input = null; _open = false; _activeIndex = -1;
        _searchCancellation?.Cancel(); _searching = false;
        // Bindings and OnClientChange fire before OnClientSelect; focus returns to the input last.
        await NotifyAsync();
        await OnClientSelect.InvokeAsync(selection);
        await FocusInputAsync();
    }

    /// <summary>
    /// Falls back to the raw value when no available option has that Value.
    /// </summary>
    private string TagText(string value) => AvailableOptions.FirstOrDefault(option =>
        string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase))?.Text ?? value;

    private string TagStyle(string value)
    {
        var resolved = ResolveColor(value);
        // Background and border share the resolved color. The text color always comes from
        // CorTextoTagPadrao, passed through FSCssSecurity.Color with "#fff" as fallback.
        return $"background-color:{resolved};border:1px solid {resolved};color:{FSCssSecurity.Color(CorTextoTagPadrao, "#fff")}";
    }

    private string OptionColorStyle(FSOption option) =>
        "width:.75rem;height:.75rem;background-color:" + ResolveColor(option.Value);

    /// <summary>
    /// Precedence: the option's own Color, then a case-insensitive CoresTags key, then a hashed hue
    /// when CoresAutomaticas is set, and otherwise the default tag color.
    /// </summary>
    private string ResolveColor(string value)
    {
        var fallback = FSCssSecurity.Color(CorTagPadrao, "#0d6efd");
        var optionColor = AvailableOptions.FirstOrDefault(option =>
            string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase))?.Color;
        if (!string.IsNullOrWhiteSpace(optionColor)) return FSCssSecurity.Color(optionColor, fallback);
        if (CoresTags is not null)
        {
            var mapped = CoresTags.FirstOrDefault(pair =>
                string.Equals(pair.Key, value, StringComparison.OrdinalIgnoreCase)).Value;
            if (!string.IsNullOrWhiteSpace(mapped)) return FSCssSecurity.Color(mapped, fallback);
        }
        if (!CoresAutomaticas) return fallback;
        var hash = 0;
        // Example: "ab" hashes as 0*31+97=97, then 97*31+98=3105; 3105 % 360 = 225, giving hsl(225
        // 64% 42%).
        foreach (var character in value) hash = unchecked(hash * 31 + character);
        // Widening to long before Math.Abs avoids the OverflowException that int.MinValue would
        // throw.
        return $"hsl({Math.Abs((long)hash) % 360L} 64% 42%)";
    }

    private async Task RemoveAsync(string tag)
    {
        if (!DependencyActive) return;
        // Removes every entry equal to the tag, ignoring case. It notifies even when nothing was
        // removed.
        ValoresComponente = ValoresComponente.Where(value => !string.Equals(value, tag, StringComparison.OrdinalIgnoreCase)).ToArray();
        await NotifyAsync();
        await FocusInputAsync();
    }

    private async Task NotifyAsync()
    {
        // The last value is recorded before the callbacks run. When the parent binds the value
        // back, OnParametersSet sees it unchanged and does not re-parse.
        ValorComponente = SerializedValue;
        _lastCompatibilityValue = ValorComponente;
        _lastCompatibilitySeparator = ResolvedSeparator;
        // The EditContext hears about the change before any parent callback runs, so ValidateField
        // can refresh the message first.
        _registeredContext?.NotifyFieldChanged(in _validationField);
        // The callbacks get a read-only copy, so handlers cannot reach the component's array.
        var values = Array.AsReadOnly(ValoresComponente.ToArray());
        var serialized = ValorComponente;
        await ValoresComponenteChanged.InvokeAsync(values);
        await ValorComponenteChanged.InvokeAsync(serialized);
        await OnClientChange.InvokeAsync(values);
    }

    private IReadOnlyList<string> ParseValues(string value)
    {
        // Splits on ";", "," and the configured separator, trimming and dropping empties.
        // Case-insensitive duplicates keep their first spelling. Example with "|": "a; B|b ,c"
        // becomes a, B, c.
        var separators = new[] { ";", ",", ResolvedSeparator }.Distinct(StringComparer.Ordinal).ToArray();
        return value.Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    protected override void OnParametersSet()
    {
        // A new provider instance or search context discards remote results, remembered options,
        // the search state and the open list. This is skipped on the first pass.
        if (_providerKnown && (!ReferenceEquals(_lastProvider, OptionProvider) || _lastContext != ContextoBusca))
        {
            _searchCancellation?.Cancel();
            _remoteOptions = Array.Empty<FSOption>();
            _selectedOptions.Clear();
            _searching = false;
            _searchFailed = false;
            _open = false;
            _activeIndex = -1;
        }

        _providerKnown = true;
        _lastProvider = OptionProvider;
        _lastContext = ContextoBusca;
        // Parses only when the serialized value or separator changed since the component last
        // wrote or parsed it. A null ValorComponente never overrides the list.
        if (ValorComponente is not null && (!string.Equals(ValorComponente, _lastCompatibilityValue, StringComparison.Ordinal)
            || !string.Equals(ResolvedSeparator, _lastCompatibilitySeparator, StringComparison.Ordinal)))
        {
            ValoresComponente = ParseValues(ValorComponente);
            _lastCompatibilityValue = ValorComponente;
            _lastCompatibilitySeparator = ResolvedSeparator;
        }

        // Keys are copied with ToArray first, because the dictionary cannot be modified while it
        // is being enumerated.
        foreach (var key in _selectedOptions.Keys.Where(key => !ValoresComponente.Contains(key, StringComparer.OrdinalIgnoreCase)).ToArray())
            _selectedOptions.Remove(key);

        RegisterFormValidation();
    }

    /// <summary>
    /// choiceInitialize runs after every render, not just the first. setFieldValidity runs only
    /// when the required message changes.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var message = DependencyActive && Obrigatoria && !HasValue
            ? (Localizer["common.required"])
            : string.Empty;
        if (Services.GetService(typeof(IJSRuntime)) is IJSRuntime runtime)
        {
            _reference ??= DotNetObjectReference.Create(this);
            _clientInitialized = true;
            await runtime.InvokeVoidAsync("MIVEMEX_Core.choiceInitialize",
                RootId, InputId, "tag", _reference, _choiceRegistration);
            // The component may have been disposed while the initialization call was awaited.
            if (_disposed) return; // o componente pode ter sido descartado durante a inicialização JS.
        }
        if (message == _lastNativeMessage) return;
        if (Services.GetService(typeof(IJSRuntime)) is IJSRuntime validationRuntime)
        {
            await validationRuntime.InvokeVoidAsync("MIVEMEX_Core.setFieldValidity", InputId, message);
            _lastNativeMessage = message;
        }
    }

    /// <summary>
    /// The required message only counts while the dependency is active, so a state change
    /// recomputes it.
    /// </summary>
    protected override Task OnDependencyStateChangedAsync()
    {
        RefreshValidation();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The field identifier prefers ValoresComponenteExpression, then ValorComponenteExpression,
    /// then this component's own ValoresComponente. Handlers are re-attached only when the context
    /// or field changes.
    /// </summary>
    private void RegisterFormValidation()
    {
        var fieldIdentifier = ValoresComponenteExpression is not null
            ? FieldIdentifier.Create(ValoresComponenteExpression)
            : ValorComponenteExpression is not null
                ? FieldIdentifier.Create(ValorComponenteExpression)
                : new FieldIdentifier(this, nameof(ValoresComponente));

        if (!ReferenceEquals(FormContext, _registeredContext) || !fieldIdentifier.Equals(_validationField))
        {
            DetachFormValidation();
            _registeredContext = FormContext;
            _validationField = fieldIdentifier;
            if (_registeredContext is not null)
            {
                _validationMessages = new ValidationMessageStore(_registeredContext);
                _registeredContext.OnValidationRequested += ValidateForm;
                _registeredContext.OnFieldChanged += ValidateField;
            }
        }

        // Parâmetros redefinidos depois do envio não acionam outro pedido global de validação.
        if (_validationRequested) RefreshValidation();
    }

    /// <summary>
    /// Marks validation as requested, so later parameter changes keep the message current.
    /// </summary>
    private void ValidateForm(object? sender, ValidationRequestedEventArgs args)
    {
        _validationRequested = true;
        RefreshValidation();
    }

    private void ValidateField(object? sender, FieldChangedEventArgs args)
    {
        // Ignores change notifications for other fields of the same form.
        if (!args.FieldIdentifier.Equals(_validationField)) return;
        _validationRequested = true;
        RefreshValidation();
    }

    /// <summary>
    /// Rebuilds this component's messages from scratch. A store exists only while a context is
    /// registered, which makes the null-forgiving access below hold.
    /// </summary>
    private void RefreshValidation()
    {
        if (_validationMessages is null) return;
        _validationMessages.Clear();
        if (DependencyActive && Obrigatoria && !HasValue)
            _validationMessages.Add(in _validationField, Localizer["common.required"]);
        _registeredContext!.NotifyValidationStateChanged();
    }

    /// <summary>
    /// Unsubscribes both handlers, clears this component's messages and notifies so they vanish
    /// from the form. It also resets the requested flag for the next context.
    /// </summary>
    private void DetachFormValidation()
    {
        if (_registeredContext is null) return;
        _registeredContext.OnValidationRequested -= ValidateForm;
        _registeredContext.OnFieldChanged -= ValidateField;
        _validationMessages?.Clear();
        _registeredContext.NotifyValidationStateChanged();
        _validationMessages = null;
        _registeredContext = null;
        _validationRequested = false;
    }

    /// <summary>
    /// Idempotent. Script cleanup is started but not awaited here; the task is kept for
    /// DisposeAsync.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DetachFormValidation();
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _clientDisposal = DisposeClientAsync();
    }

    /// <summary>
    /// Errors from a closed circuit or ended session are swallowed. The object reference is
    /// released in every case.
    /// </summary>
    private async Task DisposeClientAsync()
    {
        try
        {
            if (_clientInitialized && Services.GetService(typeof(IJSRuntime)) is IJSRuntime runtime)
                await runtime.InvokeVoidAsync("MIVEMEX_Core.choiceDispose", RootId, _choiceRegistration);
        }
        catch (Exception exception) when (exception is JSDisconnectedException or InvalidOperationException
            or TaskCanceledException)
        {
            // A sessão pode encerrar durante o último Dispose do Blazor Server.
        }
        finally
        {
            _reference?.Dispose();
        }
    }

    /// <summary>
    /// Returns the cleanup task from the first Dispose, whether it was started here or by an
    /// earlier call.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return new(_clientDisposal ?? Task.CompletedTask);
    }
}
