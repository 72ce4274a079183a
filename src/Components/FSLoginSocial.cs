/*
 * Renders one GET link per external provider that the authentication options list, each pointing
 * at the login endpoint with return, error and callback URLs and a result key. After each render,
 * if the current URL carries exactly one mivemexLogin query value, a browser script consumes a
 * token from the result endpoint for this component's key. That token is exchanged with
 * FSLoginResultStore for an outcome, which raises LoginConcluido or LoginFalhou and may redirect.
 * Navigation, JS runtime and store are looked up optionally, so when any of them is not registered
 * the callback handling is skipped. _lastAttempt and _disposed carry state across renders and the
 * awaited JS call.
 */
using MIVEMEX.Core.Authentication;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components;

/// <summary>Renderiza botões GET para provedores externos já configurados por MIVEMEX.Core ou pelo host.</summary>
public class FSLoginSocial : FSComponentBase, IDisposable
{
    /// <summary>Identificador lógico do componente para geração de IDs determinísticos.</summary>
    [Parameter]
    public int ID_Componente { get; set; }

    /// <summary>Ativa o botão padrão do Google.</summary>
    [Parameter]
    public bool HabilitarGoogle { get; set; } = true;

    /// <summary>Ativa o botão padrão do Facebook.</summary>
    [Parameter]
    public bool HabilitarFacebook { get; set; } = true;

    /// <summary>Ativa o botão padrão da Microsoft.</summary>
    [Parameter]
    public bool HabilitarMicrosoft { get; set; } = true;

    /// <summary>Permite limitar a exibição às chaves presentes nesta coleção. Quando omitido, exibe todos os provedores registrados.</summary>
    [Parameter]
    public IReadOnlyList<string>? Provedores { get; set; }

    /// <summary>Caminho local retornado pelo callback. Quando ausente, usa MIVEMEX:Authentication:DefaultReturnUrl.</summary>
    [Parameter]
    public string? RedirecionarAposLogin { get; set; }

    /// <summary>Caminho local usado em caso de falha. Quando ausente, repete o retorno principal.</summary>
    [Parameter]
    public string? RedirecionarAposErro { get; set; }

    /// <summary>Classe aplicada a cada botão.</summary>
    [Parameter]
    public string CssClassBotao { get; set; } = "btn btn-outline-secondary d-flex align-items-center gap-2 justify-content-center";

    /// <summary>Classe aplicada ao contêiner raiz.</summary>
    [Parameter]
    public string CssClassContainer { get; set; } = "fs-login-social d-grid gap-2";

    /// <summary>Exibe os botões lado a lado.</summary>
    [Parameter]
    public bool LayoutHorizontal { get; set; }

    /// <summary>Texto do botão Google quando definido explicitamente.</summary>
    [Parameter]
    public string TextoGoogle { get; set; } = "Entrar com Google";

    /// <summary>Texto do botão Facebook quando definido explicitamente.</summary>
    [Parameter]
    public string TextoFacebook { get; set; } = "Entrar com Facebook";

    /// <summary>Texto do botão Microsoft quando definido explicitamente.</summary>
    [Parameter]
    public string TextoMicrosoft { get; set; } = "Entrar com Microsoft";

    /// <summary>Ícone do botão Google.</summary>
    [Parameter]
    public string IconeGoogle { get; set; } = "bi bi-google";

    /// <summary>Ícone do botão Facebook.</summary>
    [Parameter]
    public string IconeFacebook { get; set; } = "bi bi-facebook";

    /// <summary>Ícone do botão Microsoft.</summary>
    [Parameter]
    public string IconeMicrosoft { get; set; } = "bi bi-microsoft";

    /// <summary>Notifica sucesso do callback.</summary>
    [Parameter]
    public EventCallback<FSLoginSocialResult> LoginConcluido { get; set; }

    /// <summary>Notifica falha do callback.</summary>
    [Parameter]
    public EventCallback<FSLoginSocialResult> LoginFalhou { get; set; }

    /// <summary>Chave estável do resultado. Quando omitida, usa o identificador físico do componente.</summary>
    [Parameter]
    public string? ChaveResultado { get; set; }

    /// <summary>
    /// GetService on this provider returns null for unregistered services, which is what lets
    /// rendering work without NavigationManager.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    [Inject]
    private IFSLocalizer Localizer { get; set; } = default!;

    [Inject]
    private IOptions<FSAuthenticationOptions> Options { get; set; } = default!;

    /// <summary>
    /// Holds the last "status|ResultKey" pair handled, so further renders on the same URL do not
    /// consume the result again.
    /// </summary>
    private string? _lastAttempt;
    /// <summary>
    /// Checked both before and after the awaited JS call, so no callback or navigation follows
    /// disposal.
    /// </summary>
    private bool _disposed;
    private string ComponentToken => ResolveComponentToken(ID_Componente);
    private string RootId => ID_Componente > 0 ? $"FSLoginSocial_{ComponentToken}" : EffectiveId;
    /// <summary>
    /// Sent as componentId in every login link and used again to consume the result, so both sides
    /// must resolve the same value; ChaveResultado keeps it fixed when the generated id could
    /// change.
    /// </summary>
    private string ResultKey => !string.IsNullOrWhiteSpace(ChaveResultado) ? ChaveResultado! : RootId;
    private string ResolvedTitle => !string.IsNullOrWhiteSpace(TextoComponente) ? TextoComponente! : Localizer.Get("login.title", "Entrar com");
    private string ResolvedContainerClass => LayoutHorizontal ? "fs-login-social d-flex flex-wrap gap-2" : CssClassContainer;
    /// <summary>
    /// The requested return path goes through SafeLocalReturnUrl, with DefaultReturnUrl as the
    /// fallback.
    /// </summary>
    private string LocalReturnUrl => FSAuthenticationEndpoints.SafeLocalReturnUrl(RedirecionarAposLogin, Options.Value.DefaultReturnUrl);
    private string CallbackUrl
    {
        get
        {
            var navigation = Services.GetService(typeof(NavigationManager)) as NavigationManager;
            // The current page's path, query and fragment, wrapped by ResultUrl, become the
            // callback; without NavigationManager the plain return URL is used instead.
            return navigation is null ? LocalReturnUrl : FSAuthenticationEvents.ResultUrl(new Uri(navigation.Uri).PathAndQuery + new Uri(navigation.Uri).Fragment);
        }
    }

    /// <summary>
    /// Drops id, class and aria-label from extra attributes so they cannot replace the values the
    /// root element sets itself.
    /// </summary>
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes => AdditionalAttributes?
        .Where(attribute => attribute.Key != "id"
            && attribute.Key != "class"
            && attribute.Key != "aria-label")
        .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each provider entry's Key is the scheme and its Value is the display name used for unknown
    /// providers. Provedores is matched against both the raw and the normalized key.
    /// </summary>
    private IEnumerable<ProviderView> EnabledProviders
    {
        get
        {
            foreach (var provider in Options.Value.Providers)
            {
                var key = provider.Key.Trim().ToLowerInvariant();
                if (Provedores is not null && !Provedores.Contains(provider.Key, StringComparer.OrdinalIgnoreCase) && !Provedores.Contains(key, StringComparer.OrdinalIgnoreCase))
                    continue;

                // Example: key "MicrosoftAccount" normalizes to "microsoftaccount" and yields Key
                // "microsoft" with Scheme "MicrosoftAccount". A known provider whose flag is off
                // yields nothing, because the last branch excludes known names.
                if (key == "google" && HabilitarGoogle)
                    yield return new(key, provider.Key, Resolve(TextoGoogle, "login.google", "Entrar com Google"), IconeGoogle);
                else if (key == "facebook" && HabilitarFacebook)
                    yield return new(key, provider.Key, Resolve(TextoFacebook, "login.facebook", "Entrar com Facebook"), IconeFacebook);
                else if ((key == "microsoft" || key == "microsoftaccount") && HabilitarMicrosoft)
                    yield return new("microsoft", provider.Key, Resolve(TextoMicrosoft, "login.microsoft", "Entrar com Microsoft"), IconeMicrosoft);
                else if (key is not "google" and not "facebook" and not "microsoft" and not "microsoftaccount")
                    yield return new(key, provider.Key, provider.Value, "bi bi-box-arrow-in-right");
            }
        }
    }

    /// <summary>
    /// A caller text equal to one of the built-in defaults counts as unset, so default wording
    /// still goes through the localizer; only customized text bypasses translation.
    /// </summary>
    private string Resolve(string? value, string key, string fallback)
        => !string.IsNullOrWhiteSpace(value)
            && value != "Entrar com Google"
            && value != "Entrar com Facebook"
            && value != "Entrar com Microsoft"
            ? value!
            : Localizer.Get(key, fallback);

    /// <summary>
    /// Example: LoginPath "/auth/login" and scheme "Google" give
    /// "/auth/login/Google?returnUrl=…&amp;errorUrl=…&amp;callbackUrl=…&amp;componentId=…", each
    /// value escaped. The error URL falls back to the return URL.
    /// </summary>
    private string LoginUrl(string scheme) => $"{LocalEndpoint(Options.Value.LoginPath).TrimEnd('/')}/{Uri.EscapeDataString(scheme)}?returnUrl={Uri.EscapeDataString(LocalReturnUrl)}&errorUrl={Uri.EscapeDataString(FSAuthenticationEndpoints.SafeLocalReturnUrl(RedirecionarAposErro, LocalReturnUrl))}&callbackUrl={Uri.EscapeDataString(CallbackUrl)}&componentId={Uri.EscapeDataString(ResultKey)}";

    private string LocalEndpoint(string path)
    {
        var navigation = Services.GetService(typeof(NavigationManager)) as NavigationManager;
        if (navigation is null)
            return path;

        var applicationBase = new Uri(navigation.BaseUri).AbsolutePath.TrimEnd('/');
        return applicationBase.Length > 0 && !path.StartsWith(applicationBase + "/", StringComparison.Ordinal)
            ? applicationBase + "/" + path.TrimStart('/')
            : path;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When Hidden, nothing is rendered, and the after-render handling also returns early.
        if (Hidden)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", RootId);
        builder.AddAttribute(2, "class", ResolvedContainerClass);
        builder.AddAttribute(3, "aria-label", ResolvedTitle);
        builder.AddMultipleAttributes(4, SafeAdditionalAttributes);

        foreach (var provider in EnabledProviders)
        {
            builder.OpenElement(5, "a");
            builder.AddAttribute(6, "class", CssClassBotao);
            builder.AddAttribute(7, "href", LoginUrl(provider.Scheme));
            // Carries the normalized key, such as "microsoft", not the scheme used in the href.
            builder.AddAttribute(8, "data-fs-login-provider", provider.Key);

            builder.OpenElement(9, "i");
            builder.AddAttribute(10, "class", provider.Icon);
            builder.AddAttribute(11, "aria-hidden", "true");
            builder.CloseElement();

            builder.OpenElement(12, "span");
            builder.AddContent(13, provider.Text);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Marca o componente como descartado.</summary>
    public void Dispose() => _disposed = true;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Any missing service or a hidden or disposed component ends the method before the URL is
        // read.
        if (_disposed || Hidden || Services.GetService(typeof(NavigationManager)) is not NavigationManager navigation || Services.GetService(typeof(IJSRuntime)) is not IJSRuntime js || Services.GetService(typeof(FSLoginResultStore)) is not FSLoginResultStore store)
            return;

        var query = QueryHelpers.ParseQuery(new Uri(navigation.Uri).Query);
        // Zero or repeated mivemexLogin values are ignored.
        if (!query.TryGetValue("mivemexLogin", out StringValues status) || status.Count != 1)
            return;

        var attemptKey = status + "|" + ResultKey;
        if (_lastAttempt == attemptKey)
            return;

        _lastAttempt = attemptKey;
        // Returns null when the browser has no pending result for this key; the path is prefixed
        // with the application base like the login link.
        var token = await js.InvokeAsync<string?>("MIVEMEX_Core.loginConsume", LocalEndpoint(Options.Value.ResultPath), ResultKey);
        // TakeOutcome needs both the token and the same key; a null outcome means nothing matches
        // this component.
        if (_disposed || token is null || store.TakeOutcome(token, ResultKey) is not { } outcome)
            return;

        var result = outcome.Result;
        if (result.Success)
            await LoginConcluido.InvokeAsync(result);
        else
            await LoginFalhou.InvokeAsync(result);

        // Redirects only when the outcome target differs from this page's own result URL, and
        // passes it through SafeLocalReturnUrl again. Replacing the history entry keeps the result
        // URL out of back navigation.
        if (!_disposed && outcome.RedirectUrl is { } safeRedirect && safeRedirect != FSAuthenticationEvents.ResultUrl(new Uri(navigation.Uri).PathAndQuery + new Uri(navigation.Uri).Fragment))
            navigation.NavigateTo(FSAuthenticationEndpoints.SafeLocalReturnUrl(safeRedirect, LocalReturnUrl), new NavigationOptions { ReplaceHistoryEntry = true });
    }

    /// <summary>
    /// Key is the normalized name used in markup; Scheme is the provider's original key placed in
    /// the login URL.
    /// </summary>
    private sealed record ProviderView(string Key, string Scheme, string Text, string Icon);
}
