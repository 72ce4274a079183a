using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using MIVEMEX.Core.Security;

namespace MIVEMEX.Core.Components;

/// <summary>Indicador de carregamento globalmente disponível para navegações manuais e automáticas.</summary>
public class FSLoadingOverlay : FSComponentBase, IAsyncDisposable
{
    /// <summary>Identificador lógico do componente para geração de IDs determinísticos.</summary>
    [Parameter]
    public int ID_Componente { get; set; }

    /// <summary>Controla se o indicador está visível.</summary>
    [Parameter]
    public bool Visivel { get; set; }

    /// <summary>Notifica alterações de visibilidade para permitir uso com @bind-Visivel.</summary>
    [Parameter]
    public EventCallback<bool> VisivelChanged { get; set; }

    /// <summary>Texto exibido em destaque. Quando omitido, usa a tradução loading.title.</summary>
    [Parameter]
    public string? Texto { get; set; }

    /// <summary>Texto auxiliar exibido abaixo do texto principal. Quando omitido, usa loading.subtitle.</summary>
    [Parameter]
    public string? Subtexto { get; set; }

    /// <summary>Exibe o indicador ao montar o componente, sem depender de @bind-Visivel.</summary>
    [Parameter]
    public bool MostrarInicialmente { get; set; }

    /// <summary>Habilita a exibição automática ao submeter formulários.</summary>
    [Parameter]
    public bool HabilitarAoSubmeter { get; set; } = true;

    /// <summary>Seletor CSS dos formulários avaliados pelo monitoramento automático.</summary>
    [Parameter]
    public string SeletorFormulario { get; set; } = "form";

    /// <summary>Seletor CSS de elementos que também exibem o indicador ao serem clicados.</summary>
    [Parameter]
    public string SeletorAcionador { get; set; } = "[data-fs-loading]";

    /// <summary>Cor de fundo do overlay.</summary>
    [Parameter]
    public string CorFundo { get; set; } = "rgba(255,255,255,.82)";

    /// <summary>Cor do texto principal.</summary>
    [Parameter]
    public string CorTexto { get; set; } = "#212529";

    /// <summary>Cor do indicador animado.</summary>
    [Parameter]
    public string CorDestaque { get; set; } = "#0d6efd";

    /// <summary>Camada CSS z-index do overlay.</summary>
    [Parameter]
    public int ZIndex { get; set; } = 2147483000;

    /// <summary>Classe CSS do spinner interno.</summary>
    [Parameter]
    public string SpinnerClass { get; set; } = "spinner-border";

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IFSLocalizer Localizer { get; set; } = default!;

    private bool _initialized;
    private bool _disposed;

    private string ComponentToken => ResolveComponentToken(ID_Componente);
    /// <summary>
    /// All JS calls address the element by this id, so it must stay the same across renders. A
    /// positive ID_Componente gives a deterministic id; otherwise it is derived from EffectiveId.
    /// </summary>
    private string RootId => ID_Componente > 0 ? $"FSLoadingOverlay_{ComponentToken}" : $"{EffectiveId}_FSLoadingOverlay";
    /// <summary>
    /// Hidden overrides both flags. Otherwise MostrarInicialmente keeps the overlay shown even
    /// while Visivel is false.
    /// </summary>
    private bool IsVisible => !Hidden && (Visivel || MostrarInicialmente);
    private string ResolvedText => !string.IsNullOrWhiteSpace(Texto) ? Texto! : Localizer.Get("loading.title", "Carregando...");
    private string ResolvedSubtext => !string.IsNullOrWhiteSpace(Subtexto) ? Subtexto! : Localizer.Get("loading.subtitle", "Aguarde um momento.");
    private string ResolvedSpinnerClass => (string.IsNullOrWhiteSpace(SpinnerClass) ? "spinner-border" : SpinnerClass.Trim()) + " fs-loading-overlay__spinner";

    /// <summary>
    /// Each color passes through FSCssSecurity.Color with the same default as its parameter. A
    /// negative ZIndex is clamped, so -5 becomes 0.
    /// </summary>
    private string OverlayStyle => $"--fs-loading-bg:{FSCssSecurity.Color(CorFundo, "rgba(255,255,255,.82)")};--fs-loading-color:{FSCssSecurity.Color(CorTexto, "#212529")};--fs-loading-accent:{FSCssSecurity.Color(CorDestaque, "#0d6efd")};--fs-loading-z:{Math.Max(0, ZIndex)}";

    /// <summary>
    /// Drops the attributes the component computes itself so that splatted values cannot replace
    /// them. Keys that differ only by case make ToDictionary throw.
    /// </summary>
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes => AdditionalAttributes?
        .Where(attribute => attribute.Key != "id"
            && attribute.Key != "class"
            && attribute.Key != "style"
            && attribute.Key != "hidden")
        .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", RootId);
        builder.AddAttribute(2, "class", "fs-loading-overlay");
        builder.AddAttribute(3, "hidden", !IsVisible);
        builder.AddAttribute(4, "data-fs-loading-overlay");
        // Lowercase "true"/"false" so the client can compare the text directly.
        builder.AddAttribute(5, "data-fs-loading-submit", HabilitarAoSubmeter.ToString().ToLowerInvariant());
        builder.AddAttribute(6, "data-fs-loading-form", SeletorFormulario);
        builder.AddAttribute(7, "data-fs-loading-trigger", SeletorAcionador);
        builder.AddAttribute(8, "style", OverlayStyle);
        builder.AddMultipleAttributes(9, SafeAdditionalAttributes);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "fs-loading-overlay__box");
        builder.AddAttribute(12, "role", "status");
        builder.AddAttribute(13, "aria-live", "polite");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", ResolvedSpinnerClass);
        builder.AddAttribute(16, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n        ");

        builder.OpenElement(18, "strong");
        builder.AddContent(19, ResolvedText);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenElement(21, "span");
        builder.AddContent(22, ResolvedSubtext);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_initialized)
            return;

        // The flag is set before the await, so a render that runs while the call is pending does
        // not register the client listeners twice. The JS side only receives the values from the
        // first render; later changes reach the client only through the data attributes.
        _initialized = true;
        await JS.InvokeVoidAsync(
            "MIVEMEX_Core.loadingInitialize",
            RootId,
            HabilitarAoSubmeter,
            SeletorFormulario,
            SeletorAcionador);
    }

    /// <summary>Exibe o indicador programaticamente no cliente.</summary>
    public async Task ShowAsync()
    {
        Visivel = true;
        // Visivel is updated locally first, so the state stays consistent even without a binding.
        // The parent is notified before the client is updated.
        await VisivelChanged.InvokeAsync(true);
        await JS.InvokeVoidAsync("MIVEMEX_Core.loadingShow", RootId);
    }

    /// <summary>Oculta o indicador programaticamente no cliente.</summary>
    public async Task HideAsync()
    {
        Visivel = false;
        // This flag has to be cleared as well, because IsVisible ORs it with Visivel and the next
        // render would show the overlay again.
        MostrarInicialmente = false;
        await VisivelChanged.InvokeAsync(false);
        await JS.InvokeVoidAsync("MIVEMEX_Core.loadingHide", RootId);
    }

    /// <summary>Remove listeners JavaScript registrados por este componente.</summary>
    public async ValueTask DisposeAsync()
    {
        // Repeated disposal calls the client only once.
        if (_disposed)
            return;

        _disposed = true;

        try
        {
            // A closed circuit raises JSDisconnectedException, and JS interop during prerendering
            // raises InvalidOperationException. Both are ignored so disposal never fails.
            await JS.InvokeVoidAsync("MIVEMEX_Core.loadingDispose", RootId);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
}
