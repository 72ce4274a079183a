/*
 * Renders an accessibility widget as a Blazor component: an optional skip link, a trigger button,
 * and a panel of option buttons. The visual effects themselves are applied by JavaScript functions
 * under MIVEMEX_Core. After each render, OnAfterRenderAsync registers the root element with that
 * script once per configuration snapshot, tears the registration down when the snapshot changes or
 * the widget is hidden, and otherwise only asks the script to resync its buttons. The script calls
 * back through a DotNetObjectReference: AccessibilityStateChanged supplies the on/off states
 * behind aria-pressed, and CloseAccessibilityAsync closes the panel. Toggle and Close leave a
 * focus request that the next after-render step carries out.
 */
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components;

public class FSAcessibilidade : FSComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Last state map reported by the script. It is replaced as a whole, never merged, and
    /// ToggleAction reads it for aria-pressed, where a missing key counts as false.
    /// </summary>
    private Dictionary<string, bool> _states = new();
    /// <summary>
    /// Fixed for the life of the instance, even when RootId changes. It is passed to the
    /// initialize, connect, dispose, focus and read calls.
    /// </summary>
    private readonly string _registration = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Created on the first initialization and reused by every later re-registration. It is
    /// disposed only in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<FSAcessibilidade>? _reference;
    private bool _disposed;
    /// <summary>
    /// Set by Toggle and Close and cleared by the next OnAfterRenderAsync, so focus moves only
    /// after the new hidden and aria-expanded values have been rendered.
    /// </summary>
    private bool _focusRequested;
    private string? _registeredId;
    /// <summary>
    /// Snapshot string built in OnAfterRenderAsync. A different snapshot forces a dispose and a
    /// re-initialize.
    /// </summary>
    private string? _configuration;
    private bool _open;
    private bool _initialized;

    [Parameter]
    public int ID_Componente { get; set; } = 0;

    [Parameter]
    public string Posicao { get; set; } = "direita";

    [Parameter]
    public string LarguraPainel { get; set; } = "320px";

    [Parameter]
    public string CorBotao { get; set; } = "#0d6efd";

    [Parameter]
    public string CorTextoBotao { get; set; } = "#ffffff";

    [Parameter]
    public string CorPainel { get; set; } = "#ffffff";

    [Parameter]
    public string CorTextoPainel { get; set; } = "#212529";

    [Parameter]
    public string CorDestaque { get; set; } = "#0d6efd";

    [Parameter]
    public string IconeBotao { get; set; } = "bi bi-universal-access";

    /// <summary>
    /// Read only in OnInitialized, so changing it later does not open or close the panel.
    /// </summary>
    [Parameter]
    public bool ExibirAbertoInicialmente { get; set; } = false;

    /// <summary>
    /// When false, nothing is rendered and any existing script registration is disposed on the next
    /// render.
    /// </summary>
    [Parameter]
    public bool HabilitarPainel { get; set; } = true;

    [Parameter]
    public bool HabilitarPersistencia { get; set; } = true;

    /// <summary>
    /// Sent as null to the script, both at initialization and with each action, when
    /// HabilitarPersistencia is false.
    /// </summary>
    [Parameter]
    public string ChavePersistencia { get; set; } = "MIVEMEX.Acessibilidade";

    [Parameter]
    public bool HabilitarAtalhoTeclado { get; set; } = true;

    [Parameter]
    public bool HabilitarLinkPularConteudo { get; set; } = true;

    [Parameter]
    public string SeletorConteudoPrincipal { get; set; } = "main, [role='main'], form";

    /// <summary>
    /// Takes precedence over SeletorConteudoPrincipal only when it starts with '#', for example
    /// "#conteudo".
    /// </summary>
    [Parameter]
    public string? ConteudoPrincipalHref { get; set; }

    [Parameter]
    public bool HabilitarMelhoriasSemanticas { get; set; } = true;

    [Parameter]
    public bool HabilitarAumentarFonte { get; set; } = true;

    [Parameter]
    public bool HabilitarDiminuirFonte { get; set; } = true;

    [Parameter]
    public bool HabilitarReiniciarAjustes { get; set; } = true;

    [Parameter]
    public bool HabilitarAltoContraste { get; set; } = true;

    [Parameter]
    public bool HabilitarContrasteEscuro { get; set; } = true;

    [Parameter]
    public bool HabilitarEscalaCinza { get; set; } = true;

    [Parameter]
    public bool HabilitarSublinharLinks { get; set; } = true;

    [Parameter]
    public bool HabilitarFonteLegivel { get; set; } = true;

    [Parameter]
    public bool HabilitarFonteDislexia { get; set; } = true;

    [Parameter]
    public bool HabilitarEspacamentoTexto { get; set; } = true;

    [Parameter]
    public bool HabilitarAlturaLinha { get; set; } = true;

    [Parameter]
    public bool HabilitarPausarAnimacoes { get; set; } = true;

    [Parameter]
    public bool HabilitarRealceFoco { get; set; } = true;

    [Parameter]
    public bool HabilitarCursorGrande { get; set; } = true;

    [Parameter]
    public bool HabilitarGuiaLeitura { get; set; } = true;

    [Parameter]
    public bool HabilitarMascaraLeitura { get; set; } = true;

    /// <summary>
    /// Hides the read button and is also passed to the script at initialization, so changing it
    /// re-registers the widget.
    /// </summary>
    [Parameter]
    public bool HabilitarLeitorTexto { get; set; } = true;

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Resolves the optional IFSLocalizer on every call and prefixes the key, so L("close",
    /// "Fechar") looks up "accessibility.close". The fallback is used when no localizer is
    /// registered or its lookup returns null.
    /// </summary>
    private string L(string key, string fallback) => Services.GetService<MIVEMEX.Core.Localization.IFSLocalizer>()?.Get(
        $"accessibility.{key}", fallback) ?? fallback;

    /// <summary>
    /// Sequence numbers are fixed literals, as Blazor diffing requires. Each option fragment built
    /// by Action or ToggleAction has its own sequence range starting at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Hidden || !HabilitarPainel)
        {
            return;
        }
        if (HabilitarLinkPularConteudo)
        {
            // The href is only "#", and preventDefault stops navigation; the click runs SkipAsync,
            // which moves to MainSelector through the script.
            __builder.OpenElement(0, "a");
            __builder.AddAttribute(1, "href", "#");
            __builder.AddAttribute(2, "class", "fs-accessibility-skip");
            __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SkipAsync));
            __builder.AddEventPreventDefaultAttribute(4, "onclick", true);
            __builder.AddContent(5, L("skip", "Pular para o conteúdo"));
            __builder.CloseElement();
        }
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "id", RootId);
        __builder.AddAttribute(8, "class", $"fs-accessibility fs-accessibility--{PositionClass}");
        __builder.AddAttribute(9, "style", CssVariables);
        // Added after id, class and style, so an AdditionalAttributes entry with the same name
        // takes precedence over them.
        __builder.AddMultipleAttributes(10, AdditionalAttributes);
        __builder.OpenElement(11, "button");
        __builder.AddAttribute(12, "type", "button");
        __builder.AddAttribute(13, "class", "fs-accessibility__trigger");
        __builder.AddAttribute(14, "title", Title);
        __builder.AddAttribute(15, "aria-label", Title);
        __builder.AddAttribute(16, "aria-expanded", _open ? "true" : "false");
        __builder.AddAttribute(17, "aria-controls", PanelId);
        __builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        __builder.OpenElement(19, "i");
        __builder.AddAttribute(20, "class", IconeBotao);
        __builder.AddAttribute(21, "aria-hidden", "true");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(23, "section");
        __builder.AddAttribute(24, "id", PanelId);
        __builder.AddAttribute(25, "class", "fs-accessibility__panel");
        __builder.AddAttribute(26, "aria-label", Title);
        // Blazor omits a false boolean attribute, so the panel is hidden only while _open is
        // false.
        __builder.AddAttribute(27, "hidden", !_open);
        __builder.OpenElement(28, "div");
        __builder.AddAttribute(29, "class", "fs-accessibility__header");
        __builder.OpenElement(30, "strong");
        __builder.AddContent(31, Title);
        __builder.CloseElement();
        __builder.OpenElement(32, "button");
        __builder.AddAttribute(33, "type", "button");
        __builder.AddAttribute(34, "class", "fs-accessibility__close");
        __builder.AddAttribute(35, "aria-label", L("close", "Fechar"));
        __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        __builder.AddContent(37, "×");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(39, "div");
        __builder.AddAttribute(40, "class", "fs-accessibility__grid");
        // A disabled option yields an empty fragment, so the grid holds only the enabled buttons.
        __builder.AddContent(41, Action("font-dec", "bi bi-dash-lg", "Diminuir fonte", HabilitarDiminuirFonte));
        __builder.AddContent(43, Action("font-inc", "bi bi-plus-lg", "Aumentar fonte", HabilitarAumentarFonte));
        // ToggleAction keys double as lookup keys in _states, so they must match the keys the
        // script reports back.
        __builder.AddContent(45, ToggleAction("highContrast", "bi bi-circle-half", "Alto contraste", HabilitarAltoContraste));
        __builder.AddContent(47, ToggleAction("darkContrast", "bi bi-moon-stars", "Contraste escuro", HabilitarContrasteEscuro));
        __builder.AddContent(49, ToggleAction("grayscale", "bi bi-palette", "Escala de cinza", HabilitarEscalaCinza));
        __builder.AddContent(51, ToggleAction("underlineLinks", "bi bi-link-45deg", "Sublinhar links", HabilitarSublinharLinks));
        __builder.AddContent(53, ToggleAction("readableFont", "bi bi-fonts", "Fonte legível", HabilitarFonteLegivel));
        __builder.AddContent(55, ToggleAction("dyslexiaFont", "bi bi-type", "Fonte para dislexia", HabilitarFonteDislexia));
        __builder.AddContent(57, ToggleAction("textSpacing", "bi bi-text-paragraph", "Espaçamento do texto", HabilitarEspacamentoTexto));
        __builder.AddContent(59, ToggleAction("lineHeight", "bi bi-arrows-expand", "Altura da linha", HabilitarAlturaLinha));
        __builder.AddContent(61, ToggleAction("pauseMotion", "bi bi-pause-fill", "Pausar animações", HabilitarPausarAnimacoes));
        __builder.AddContent(63, ToggleAction("focusHighlight", "bi bi-bounding-box-circles", "Realçar foco", HabilitarRealceFoco));
        __builder.AddContent(65, ToggleAction("largeCursor", "bi bi-cursor-fill", "Cursor grande", HabilitarCursorGrande));
        __builder.AddContent(67, ToggleAction("readingGuide", "bi bi-layout-text-window", "Guia de leitura", HabilitarGuiaLeitura));
        __builder.AddContent(69, ToggleAction("readingMask", "bi bi-view-stacked", "Máscara de leitura", HabilitarMascaraLeitura));
        __builder.AddContent(71, Action("read-selection", "bi bi-volume-up", "Ler texto", HabilitarLeitorTexto));
        __builder.AddContent(73, Action("reset", "bi bi-arrow-counterclockwise", "Reiniciar ajustes", HabilitarReiniciarAjustes));
        __builder.CloseElement();
        __builder.OpenElement(75, "p");
        __builder.AddAttribute(76, "class", "fs-accessibility__hint");
        // Shown whether or not HabilitarAtalhoTeclado is enabled.
        __builder.AddContent(77, L("hint", "Atalho: Alt+A abre este painel; Alt+R inicia a leitura."));
        __builder.CloseElement();
        __builder.CloseElement();
        // Rendered inside the root element on every render; both divs are aria-hidden.
        __builder.AddMarkupContent(78, "<div class=\"fs-accessibility__guide\" aria-hidden=\"true\"></div><div class=\"fs-accessibility__mask\" aria-hidden=\"true\"></div>");
        __builder.CloseElement();
    }

    /// <summary>
    /// Called by the script through the DotNetObjectReference and marshalled onto the renderer with
    /// InvokeAsync. Re-rendering is skipped when both maps have the same count and every incoming
    /// pair matches; for example, {highContrast: true} arriving twice renders only once.
    /// </summary>
    [JSInvokable]
    public Task AccessibilityStateChanged(Dictionary<string, bool> states)
    {
        if (_disposed) return Task.CompletedTask;
        return InvokeAsync(() =>
        {
            if (_states.Count == states.Count && states.All(pair =>
                    _states.TryGetValue(pair.Key, out var current) && current == pair.Value))
            {
                return;
            }
            _states = states;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Precedence: a non-blank Id, then an ID_Componente above zero, then EffectiveId.
    /// </summary>
    private string RootId => string.IsNullOrWhiteSpace(Id)
        ? ID_Componente > 0 ? $"FSAcessibilidade_{ID_Componente}" : EffectiveId
        : Id;

    private string PanelId => $"{RootId}_panel";

    private string Title => string.IsNullOrWhiteSpace(TextoComponente)
        ? L("title", "Acessibilidade")
        : TextoComponente;

    private string MainSelector => string.IsNullOrWhiteSpace(ConteudoPrincipalHref) || !ConteudoPrincipalHref.StartsWith('#')
        ? SeletorConteudoPrincipal
        : ConteudoPrincipalHref;

    private string PositionClass => NormalizePosition(Posicao);

    /// <summary>
    /// Every value goes through FSCssSecurity with the same default the parameter declares.
    /// </summary>
    private string CssVariables => $"--fsa-panel-width:{FSCssSecurity.Length(LarguraPainel, "320px")};--fsa-button-bg:{FSCssSecurity.Color(CorBotao, "#0d6efd")};--fsa-button-color:{FSCssSecurity.Color(CorTextoBotao, "#ffffff")};--fsa-panel-bg:{FSCssSecurity.Color(CorPainel, "#ffffff")};--fsa-panel-color:{FSCssSecurity.Color(CorTextoPainel, "#212529")};--fsa-accent:{FSCssSecurity.Color(CorDestaque, "#0d6efd")};";

    protected override void OnInitialized()
    {
        _open = ExibirAbertoInicialmente;
    }

    /// <summary>
    /// Runs after every render, not only the first. A change to any input in the snapshot, such as
    /// a new ChavePersistencia, disposes the old registration and initializes again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed) return;
        // A null key appears as an empty segment in the snapshot, so switching persistence on or
        // off also counts as a change.
        var key = HabilitarPersistencia ? ChavePersistencia : null;
        var configuration = $"{RootId}|{key}|{HabilitarAtalhoTeclado}|{HabilitarMelhoriasSemanticas}|{MainSelector}|{HabilitarLeitorTexto}";
        // Uses the previous _registeredId, since RootId may already have changed.
        if (_registeredId is not null && (Hidden || !HabilitarPainel || _configuration != configuration))
        {
            await JS.InvokeVoidAsync("MIVEMEX_Core.accessibilityDispose", _registeredId, _registration);
            _registeredId = null; _initialized = false;
        }
        if (Hidden || !HabilitarPainel) return;
        if (!_initialized)
        {
            _reference ??= DotNetObjectReference.Create(this);
            // The flags are set before the script calls are awaited, so a render that runs during
            // the await takes the resync branch instead of initializing a second time.
            _registeredId = RootId; _configuration = configuration; _initialized = true;
            await JS.InvokeVoidAsync("MIVEMEX_Core.accessibilityInitialize", RootId, key, HabilitarAtalhoTeclado, HabilitarMelhoriasSemanticas, MainSelector, HabilitarLeitorTexto, _registration);
            // Disposal may happen during the initialize await; connecting afterwards would hand
            // the script a reference that DisposeAsync is releasing.
            if (_disposed) return;
            await JS.InvokeVoidAsync("MIVEMEX_Core.accessibilityConnect", RootId, _reference, _registration);
        }
        else
        {
            // Each later render asks the script to realign its buttons with the freshly rendered
            // markup.
            await JS.InvokeVoidAsync("MIVEMEX_Core.accessibilitySyncButtons");
        }
        if (_focusRequested)
        {
            _focusRequested = false;
            await JS.InvokeVoidAsync("MIVEMEX_Core.accessibilityFocus", RootId, _open, _registration);
        }
    }

    /// <summary>
    /// No StateHasChanged call is needed here, because an EventCallback created with this component
    /// as receiver re-renders it after the handler runs.
    /// </summary>
    private void Toggle()
    {
        _open = !_open;
        _focusRequested = true;
    }

    private void Close()
    {
        _open = false;
        _focusRequested = true;
    }

    /// <summary>
    /// Invoked from the script rather than through an event callback, so it must request the render
    /// itself through InvokeAsync.
    /// </summary>
    [JSInvokable]
    public Task CloseAccessibilityAsync()
    {
        if (_disposed) return Task.CompletedTask;
        Close();
        return InvokeAsync(StateHasChanged);
    }

    private async Task SkipAsync()
    {
        await JS.InvokeVoidAsync("MIVEMEX_Core.accessibilitySkip", MainSelector);
    }

    /// <summary>
    /// Stateful option: aria-pressed comes from _states. The lambda captures key, so each button
    /// applies its own action.
    /// </summary>
    private RenderFragment ToggleAction(string key, string icon, string text, bool enabled) => enabled ? builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "fs-accessibility__option");
        builder.AddAttribute(3, "aria-pressed", _states.GetValueOrDefault(key) ? "true" : "false");
        builder.AddAttribute(4, "data-action", key);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => ApplyAsync(key)));
        builder.OpenElement(6, "i");
        builder.AddAttribute(7, "class", icon);
        builder.AddAttribute(8, "aria-hidden", "true");
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddContent(10, L(key, text));
        builder.CloseElement();
        builder.CloseElement();
    } : _ => { };

    /// <summary>
    /// One-shot option: the same markup as ToggleAction but without aria-pressed, so sequence
    /// numbers shift down by one.
    /// </summary>
    private RenderFragment Action(string key, string icon, string text, bool enabled) => enabled ? builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "fs-accessibility__option");
        builder.AddAttribute(3, "data-action", key);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => ApplyAsync(key)));
        builder.OpenElement(5, "i");
        builder.AddAttribute(6, "class", icon);
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddContent(9, L(key, text));
        builder.CloseElement();
        builder.CloseElement();
    } : _ => { };

    /// <summary>
    /// Also rejected while hidden or disabled, since a click can still arrive after the panel stops
    /// rendering. "read-selection" goes to the reader call with the main selector; every other key
    /// goes to the generic action call with the persistence key.
    /// </summary>
    private async Task ApplyAsync(string action)
    {
        if (_disposed || Hidden || !HabilitarPainel) return;
        if (action == "read-selection")
            await JS.InvokeVoidAsync("MIVEMEX_Core.accessibilityRead", MainSelector, _registration);
        else
            await JS.InvokeVoidAsync("MIVEMEX_Core.accessibility", action, HabilitarPersistencia ? ChavePersistencia : null);
    }

    /// <summary>
    /// The input is trimmed, lowercased, and backslashes and hyphens become slashes; for example,
    /// "Meio-Direita" becomes "meio/direita" and yields "middle-right". Null, blank or unknown
    /// values such as "top" fall back to "right".
    /// </summary>
    private static string NormalizePosition(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant().Replace('\\', '/').Replace('-', '/') switch
    {
        "meio/direita" or "middle/right" or "center/right" or "centro/direita" => "middle-right",
        "meio/esquerda" or "middle/left" or "center/left" or "centro/esquerda" => "middle-left",
        "esquerda" or "left" => "left",
        _ => "right"
    };

    /// <summary>
    /// Safe to call more than once. _disposed is set first, so callbacks and renders already in
    /// flight return early. Script disposal errors from a disconnected or cancelled circuit are
    /// ignored, so the reference is still released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (_initialized && _registeredId is not null)
        {
            try { await JS.InvokeVoidAsync("MIVEMEX_Core.accessibilityDispose", _registeredId, _registration); }
            catch (JSDisconnectedException) { } catch (InvalidOperationException) { } catch (OperationCanceledException) { }
        }
        _reference?.Dispose();
        GC.SuppressFinalize(this);
    }

}
