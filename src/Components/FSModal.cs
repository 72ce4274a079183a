using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.ComponentModel;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Modal responsivo para uma unica consulta. Renderiza no servidor e utiliza Bootstrap no cliente.
/// Utiliza ID_Componente, EffectiveId e ResolveComponentToken para compor o identificador.
/// Visivel permitido como controle externo explicito; quando omitido, o modal gerencia o estado interno. MostrarAoCarregar controla a abertura inicial, enquanto o botao Abrir aparece somente quando RenderizarBotaoAbrir = true. OnOpen ocorre uma vez por abertura; OnConfirm e OnCancel acompanham os botoes do componente.
/// Com Hidden = true nao renderiza botao, backdrop, div nem chama Bootstrap JS.
/// </summary>
public class FSModal : FSComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Rendering reads only this field. Visivel and MostrarAoCarregar change it only through
    /// OnParametersSet, and the component's own buttons change it through OpenAsync and CloseAsync.
    /// </summary>
    private bool _visible;
    private bool _initialized;
    /// <summary>
    /// Set for the whole of an open or close so that a second call made while a callback is being
    /// awaited returns early. While it is set, every button is rendered disabled.
    /// </summary>
    private bool _transitionBusy;
    /// <summary>
    /// Makes OnOpen and VisivelChanged(true) fire once per opening, whichever path opened the
    /// modal. It is cleared whenever the modal is closed.
    /// </summary>
    private bool _announcedOpen;
    /// <summary>
    /// Holds the id that was last sent to modalInitialize, so that a render after an id change or
    /// after Hidden can dispose the old client registration.
    /// </summary>
    private string? _registeredId;
    private DotNetObjectReference<FSModal>? _modalReference;
    private bool _disposed;

    /// <summary>Texto do titulo na barra superior do modal ou dialogo.</summary>
    [Parameter] public string Titulo { get; set; } = "Modal";

    /// <summary>Conteudo textual do corpo quando ChildContent nao for informado.</summary>
    [Parameter] public string? Corpo { get; set; }

    /// <remarks>
    /// HTML sanitizado para o corpo. ChildContent tem precedencia; Corpo e usado quando CorpoHtml esta vazio. Imagens data: nao sao permitidas.
    /// </remarks>
    [Parameter, Description("HTML sanitizado para o corpo. ChildContent tem precedencia; Corpo e usado quando CorpoHtml esta vazio. Imagens data: nao sao permitidas.")]
    public string? CorpoHtml { get; set; }

    /// <remarks>
    /// Classes do cabecalho; vazio utiliza modal-header.
    /// </remarks>
    [Parameter, Description("Classes do cabecalho; vazio utiliza modal-header.")]
    public string? CssClassCabecalho { get; set; } = "modal-header";

    /// <remarks>
    /// Classes do titulo; vazio utiliza modal-title.
    /// </remarks>
    [Parameter, Description("Classes do titulo; vazio utiliza modal-title.")]
    public string? CssClassTitulo { get; set; } = "modal-title";

    /// <remarks>
    /// Classes do corpo; vazio utiliza modal-body.
    /// </remarks>
    [Parameter, Description("Classes do corpo; vazio utiliza modal-body.")]
    public string? CssClassCorpo { get; set; } = "modal-body";

    /// <summary>Rodape textual exibido a esquerda do footer quando informado.</summary>
    [Parameter] public string? Rodape { get; set; }

    /// <summary>Conteudo completo do corpo. Tem precedencia sobre Corpo e CorpoHtml.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Rodape personalizado que complementa ou substitui os botoes padrao.</summary>
    [Parameter] public RenderFragment? Footer { get; set; }

    /// <summary>Largura responsiva: sm, lg, xl, fullscreen ou normal.</summary>
    [Parameter] public string? Tamanho { get; set; }

    /// <summary>Habilita rolagem interna no dialogo quando o conteudo excede a tela.</summary>
    [Parameter] public bool Rolavel { get; set; }

    /// <summary>Centraliza o dialogo verticalmente na viewport.</summary>
    [Parameter] public bool Centralizado { get; set; } = true;

    /// <summary>Texto do botao que abre o modal a partir da pagina.</summary>
    [Parameter] public string? TextoBotaoAbrir { get; set; } = "Abrir";

    /// <summary>Icone opcional do botao que abre o modal.</summary>
    [Parameter] public string? IconeBotaoAbrir { get; set; } = "bi bi-window";

    /// <summary>Oculta ou exibe o botao que abre o modal.</summary>
    [Parameter] public bool RenderizarBotaoAbrir { get; set; } = true;

    /// <summary>Classes do botao que abre o modal.</summary>
    [Parameter] public string? CssClassBotaoAbrir { get; set; } = "btn btn-primary";

    /// <summary>Exibe o botao fechar no cabecalho.</summary>
    [Parameter] public bool MostrarBotaoFechar { get; set; } = true;

    /// <summary>Exibe os botoes padrao do rodape do modal ou dialogo.</summary>
    [Parameter] public bool MostrarRodapePadrao { get; set; } = true;

    /// <summary>Texto do botao de confirmacao do rodape padrao.</summary>
    [Parameter] public string? TextoBotaoConfirmar { get; set; } = "Confirmar";

    /// <summary>Texto do botao de cancelamento do rodape padrao.</summary>
    [Parameter] public string? TextoBotaoCancelar { get; set; } = "Cancelar";

    /// <summary>Classes personalizadas do botao de confirmacao.</summary>
    [Parameter] public string? CssClassBotaoConfirmar { get; set; } = "btn btn-primary";

    /// <summary>Classes personalizadas do botao de cancelamento.</summary>
    [Parameter] public string? CssClassBotaoCancelar { get; set; } = "btn btn-secondary";

    /// <remarks>
    /// Impede fechamento por backdrop ou teclado. Os controles visiveis da aplicacao continuam permitindo confirmar ou cancelar.
    /// </remarks>
    [Parameter]
    public bool Estatico { get; set; }

    /// <remarks>Abre o modal uma unica vez durante a inicializacao.</remarks>
    [Parameter]
    public bool MostrarAoCarregar { get; set; }

    /// <remarks>
    /// Troca o estado somente quando a propriedade e informada. Omitida, permanece null e mantem o estado interno.
    /// </remarks>
    [Parameter]
    public bool? Visivel { get; set; }

    /// <summary>Callback do atributo data-fs-confirm. Razor usa OnConfirm e o cliente usa o metodo JSInvokable.</summary>
    [Parameter] public string? OnClientConfirm { get; set; }

    /// <summary>Callback do atributo data-fs-cancel. Razor usa OnCancel e o cliente usa o metodo JSInvokable.</summary>
    [Parameter] public string? OnClientCancel { get; set; }

    /// <summary>Evento emitido quando o modal e aberto.</summary>
    [Parameter] public EventCallback OnOpen { get; set; }

    /// <summary>Evento disparado pelo botao de confirmacao no rodape padrao.</summary>
    [Parameter] public EventCallback OnConfirm { get; set; }

    /// <summary>Evento disparado pelos controles de cancelamento ou pelo fechamento.</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>Notifica a alteracao da visibilidade ao abrir ou fechar.</summary>
    [Parameter] public EventCallback<bool> VisivelChanged { get; set; }

    /// <remarks>
    /// Identificador numerico opcional desta instancia, resolvido por FSComponentBase.ResolveComponentToken.
    /// </remarks>
    [Parameter]
    public int ID_Componente { get; set; }

    private string ComponentToken
        => ResolveComponentToken(ID_Componente);

    /// <summary>
    /// With a positive ID_Componente the token is used as the prefix. Otherwise EffectiveId is
    /// used, so EffectiveId "x" gives "x_FSModal". LabelId and the open button's data-bs-target are
    /// both derived from this value.
    /// </summary>
    private string RootId
        => ID_Componente > 0 ? $"FSModal_{ComponentToken}" : $"{EffectiveId}_FSModal";

    private string LabelId
        => $"{RootId}_label";

    private string ModalClass
        => "modal fade fs-modal" + (_visible ? " show d-block" : string.Empty);

    private string HeaderClass
        => ResolveCssClass(CssClassCabecalho, "modal-header");

    private string TitleClass
        => ResolveCssClass(CssClassTitulo, "modal-title");

    private string BodyClass
        => ResolveCssClass(CssClassCorpo, "modal-body");

    private string DialogClass
        => "modal-dialog" + (Centralizado ? " modal-dialog-centered" : string.Empty)
        + (Rolavel ? " modal-dialog-scrollable" : string.Empty) + SizeClass;

    /// <summary>
    /// The value is trimmed and lowercased, so " LG " and "grande" both give " modal-lg". Any value
    /// not listed, including "normal" and null, adds no class. The leading space is there because
    /// the result is appended directly to DialogClass.
    /// </summary>
    private string SizeClass => (Tamanho ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "sm" or "pequeno" => " modal-sm",
        "lg" or "grande" => " modal-lg",
        "xl" or "extra" => " modal-xl",
        "fullscreen" or "tela-cheia" => " modal-fullscreen",
        _ => string.Empty
    };

    private string OpenText => Resolve(TextoBotaoAbrir, "common.open", "Abrir");

    private string CancelText => Resolve(TextoBotaoCancelar, "common.cancel", "Cancelar");

    private string ConfirmText => Resolve(TextoBotaoConfirmar, "common.confirm", "Confirmar");

    /// <summary>Ignora id, class, style e aria-hidden vindos de AdditionalAttributes para preservar o contrato acessivel do modal.</summary>
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes
    {
        get
        {
            var attributes = AdditionalAttributes;
            // Keys are lowercased before the test, so "ID" or "Aria-Hidden" are removed as well.
            // The resulting dictionary ignores case.
            return attributes is null ? null : attributes
                .Where(attribute => attribute.Key.ToLowerInvariant() is not ("id" or "class" or "style" or "aria-hidden"))
                .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // When Hidden is set, nothing is emitted, not even the open button. OnAfterRenderAsync
        // then disposes any client registration that is still held.
        if (Hidden)
        {
            return;
        }

        if (RenderizarBotaoAbrir)
        {
            __builder.OpenElement(0, "button");
            __builder.AddAttribute(1, "type", "button");
            __builder.AddAttribute(2, "class", CssClassBotaoAbrir);
            __builder.AddAttribute(3, "data-bs-target", "#" + RootId);
            __builder.AddAttribute(4, "data-fs-modal-open", RootId);
            __builder.AddAttribute(5, "disabled", _transitionBusy);
            __builder.AddAttribute(6, "onclick",
                EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenAsync));
            if (!string.IsNullOrWhiteSpace(IconeBotaoAbrir))
            {
                __builder.OpenElement(7, "i");
                __builder.AddAttribute(8, "class", IconeBotaoAbrir);
                __builder.AddAttribute(9, "aria-hidden", "true");
                __builder.CloseElement();
            }
            __builder.AddContent(10, OpenText);
            __builder.CloseElement();
        }
        // The backdrop comes from the server and exists only while _visible is true. It is placed
        // as a sibling just before the modal div.
        if (_visible)
        {
            __builder.AddMarkupContent(11, "<div class=\"modal-backdrop fade show\"></div>");
        }

        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "id", RootId);
        __builder.AddAttribute(14, "class", ModalClass);
        __builder.AddAttribute(15, "tabindex", "-1");
        __builder.AddAttribute(16, "role", "dialog");
        // A null value leaves the attribute out, so aria-modal appears only while the modal is
        // open.
        __builder.AddAttribute(17, "aria-modal", _visible ? "true" : null);
        __builder.AddAttribute(18, "aria-labelledby", LabelId);
        __builder.AddAttribute(19, "aria-hidden", (!_visible).ToString().ToLowerInvariant());
        // A null value leaves both data-bs attributes out when Estatico is false, so the client
        // keeps its default backdrop and keyboard behavior.
        __builder.AddAttribute(20, "data-bs-backdrop", Estatico ? "static" : null);
        __builder.AddAttribute(21, "data-bs-keyboard", Estatico ? "false" : null);
        __builder.AddAttribute(22, "data-fs-show", MostrarAoCarregar.ToString().ToLowerInvariant());
        __builder.AddAttribute(23, "data-fs-confirm", OnClientConfirm);
        __builder.AddAttribute(24, "data-fs-cancel", OnClientCancel);
        // Because of the filter, id, class, style and aria-hidden always come from the component.
        // Other keys, such as data-* attributes, pass through unchanged.
        __builder.AddMultipleAttributes(25, SafeAdditionalAttributes);
        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", DialogClass);
        __builder.AddAttribute(28, "role", "document");
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "modal-content");
        __builder.OpenElement(31, "div");
        __builder.AddAttribute(32, "class", HeaderClass);
        __builder.OpenElement(33, "h5");
        __builder.AddAttribute(34, "id", LabelId);
        __builder.AddAttribute(35, "class", TitleClass);
        __builder.AddContent(36, Titulo);
        __builder.CloseElement();
        if (MostrarBotaoFechar)
        {
            __builder.OpenElement(37, "button");
            __builder.AddAttribute(38, "type", "button");
            __builder.AddAttribute(39, "class", "btn-close");
            __builder.AddAttribute(40, "disabled", _transitionBusy);
            __builder.AddAttribute(41, "aria-label", Localizer["common.close"]);
            __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelAsync));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\r\n                ");
        __builder.OpenElement(44, "div");
        __builder.AddAttribute(45, "class", BodyClass);
        // Precedence is ChildContent, then CorpoHtml, then Corpo. A CorpoHtml that is only
        // whitespace falls through to Corpo.
        if (ChildContent is not null)
        {
            __builder.AddContent(46, ChildContent);
        }
        else if (!string.IsNullOrWhiteSpace(CorpoHtml))
        {
            // The HTML is sanitized before it is cast to MarkupString, because Blazor emits a
            // MarkupString without escaping it.
            __builder.AddContent(47, (MarkupString)FSHtmlSecurity.SanitizeHtml(CorpoHtml, false));
        }
        else
        {
            // Corpo is rendered as escaped text. A null value leaves the body empty.
            __builder.AddContent(48, Corpo);
        }

        __builder.CloseElement();

        // The footer div is rendered only when at least one of these three sources has content.
        if (MostrarRodapePadrao || Footer is not null || !string.IsNullOrWhiteSpace(Rodape))
        {
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "modal-footer");
            if (!string.IsNullOrWhiteSpace(Rodape))
            {
                __builder.OpenElement(51, "div");
                __builder.AddAttribute(52, "class", "me-auto");
                __builder.AddContent(53, Rodape);
                __builder.CloseElement();
            }
            // Footer goes between the Rodape text and the default buttons. A null fragment adds
            // nothing.
            __builder.AddContent(54, Footer);
            if (MostrarRodapePadrao)
            {
                __builder.OpenElement(55, "button");
                __builder.AddAttribute(56, "type", "button");
                __builder.AddAttribute(57, "class", CssClassBotaoCancelar);
                __builder.AddAttribute(58, "disabled", _transitionBusy);
                __builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelAsync));
                __builder.AddContent(60, CancelText);
                __builder.CloseElement();
                __builder.AddMarkupContent(61, "\r\n                            ");
                __builder.OpenElement(62, "button");
                __builder.AddAttribute(63, "type", "button");
                __builder.AddAttribute(64, "class", CssClassBotaoConfirmar);
                __builder.AddAttribute(65, "disabled", _transitionBusy);
                __builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmAsync));
                __builder.AddContent(67, ConfirmText);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // On the first parameter pass an explicit Visivel wins over MostrarAoCarregar. After that,
        // only an explicit Visivel changes the state, and MostrarAoCarregar is never read again.
        if (!_initialized)
        {
            _visible = Visivel ?? MostrarAoCarregar;
            _initialized = true;
        }
        else if (Visivel is { } visible)
        {
            _visible = visible;
        }

        // Hidden forces the modal closed, even when Visivel is true.
        if (Hidden)
        {
            _visible = false;
        }

        // Clearing this flag here makes the next opening raise OnOpen again.
        if (!_visible)
        {
            _announcedOpen = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
        {
            return;
        }

        // The id is copied before anything is awaited. If ID_Componente changes RootId, the old id
        // is disposed first, and the new one is then registered below.
        var registeredId = _registeredId;
        if (registeredId is not null && (Hidden || registeredId != RootId))
        {
            await JS.InvokeVoidAsync("MIVEMEX_Core.modalDispose", registeredId);
            _registeredId = null;
        }

        if (Hidden)
        {
            return;
        }

        // A single reference is created and reused on every render. It is released only in
        // DisposeAsync.
        _modalReference ??= DotNetObjectReference.Create(this);
        // Runs after every render so the client always receives the current visibility and
        // Estatico values.
        await JS.InvokeVoidAsync("MIVEMEX_Core.modalInitialize", RootId, _modalReference, _visible, Estatico);
        _registeredId = RootId;

        // Openings through Visivel or MostrarAoCarregar do not go through OpenAsync and are
        // announced here. OpenAsync sets _announcedOpen itself, so the events are not raised a
        // second time.
        if (_visible && !_announcedOpen)
        {
            _announcedOpen = true;
            await OnOpen.InvokeAsync();
            await VisivelChanged.InvokeAsync(true);
        }
    }

    /// <summary>Abre o modal, dispara OnOpen e atualiza VisivelChanged; ignora a chamada enquanto uma transicao estiver em andamento.</summary>
    public async Task OpenAsync()
    {
        // Returns early when the modal is already open, when a transition is running, after
        // disposal, or while Hidden is set.
        if (_visible || _transitionBusy || _disposed || Hidden)
        {
            return;
        }

        _transitionBusy = true;
        try
        {
            // The state is set before OnOpen runs, so handlers already see the modal as open.
            _visible = true;
            _announcedOpen = true;
            await OnOpen.InvokeAsync();
            await VisivelChanged.InvokeAsync(true);
        }
        finally
        {
            // This runs even if a callback throws, so the buttons are enabled again. InvokeAsync
            // is used because this path can also start from a JSInvokable call.
            _transitionBusy = false;
            if (!_disposed)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>Confirma dispara OnConfirm, oculta o modal e atualiza VisivelChanged; ignora a chamada enquanto uma transicao estiver em andamento.</summary>
    public Task ConfirmAsync()
        => CloseAsync(confirm: true);

    /// <summary>Cancela dispara OnCancel, oculta o modal e atualiza VisivelChanged; ignora a chamada enquanto uma transicao estiver em andamento.</summary>
    public Task CancelAsync()
        => CloseAsync(confirm: false);

    private async Task CloseAsync(bool confirm)
    {
        if (!_visible || _transitionBusy || _disposed)
        {
            return;
        }

        _transitionBusy = true;
        try
        {
            if (confirm)
            {
                // The callback runs before the state changes. If it throws, the modal stays open
                // and VisivelChanged is not raised.
                await OnConfirm.InvokeAsync();
            }
            else
            {
                await OnCancel.InvokeAsync();
            }

            _visible = false;
            _announcedOpen = false;
            await VisivelChanged.InvokeAsync(false);
        }
        finally
        {
            _transitionBusy = false;
            if (!_disposed)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>Metodo JSInvokable chamado pelo JavaScript ao abrir o modal pelo cliente.</summary>
    [JSInvokable]
    public Task OpenFromClientAsync()
        => OpenAsync();

    /// <summary>JSInvokable chamado pelo JavaScript para cancelar pelo backdrop quando Estatico = false. Fechamento estatico permanece bloqueado.</summary>
    [JSInvokable]
    public Task DismissFromClientAsync()
        => Estatico ? Task.CompletedTask : CancelAsync();

    /// <summary>Metodo JSInvokable chamado pelo JavaScript ao fechar pelo Bootstrap ou por Modal('hide').</summary>
    [JSInvokable]
    public Task HideFromClientAsync()
        => CancelAsync();

    /// <summary>Usa o texto localizado quando o valor estiver vazio ou for o texto padrao do componente.</summary>
    private string Resolve(string? value, string key, string fallback)
        => string.IsNullOrWhiteSpace(value) || value is "Abrir" or "Cancelar" or "Confirmar"
            ? Localizer.Get(key, fallback)
            : value;

    /// <summary>
    /// Whitespace-only input falls back to the given class. Any other value is trimmed.
    /// </summary>
    private static string ResolveCssClass(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before anything is awaited, so that OnAfterRenderAsync, OpenAsync and CloseAsync
        // stop, and a second DisposeAsync call returns at once.
        _disposed = true;
        try
        {
            if (_registeredId is not null)
            {
                // Only the listed exceptions are swallowed. They cover a circuit that has already
                // gone. The reference is disposed in every case.
                await JS.InvokeVoidAsync("MIVEMEX_Core.modalDispose", _registeredId);
            }
        }
        catch (Exception exception) when (exception is JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            // Circuito encerrado antes da limpeza cliente.
        }
        finally
        {
            _modalReference?.Dispose();
        }
    }

    /// <summary>Runtime JavaScript usado para inicializar e descartar o modal no cliente.</summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>Catalogo de mensagens traduzidas ao renderizar o modal na interface.</summary>
    [Inject] private IFSLocalizer Localizer { get; set; } = default!;
}
