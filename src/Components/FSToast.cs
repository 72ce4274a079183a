/*
 * Renders one Bootstrap-style notification with a header (icon, title, optional close button) and
 * a body, optionally wrapped in a fixed-position container. Tipo is normalised to one of four
 * Bootstrap types, and that type picks the CSS modifier, the default title and the icon. Automatic
 * dismissal is a single delayed task started after a render and tracked by _timer and
 * _dismissalScheduled. OnParametersSet and Dispose cancel that task. The close button and the
 * expired timer both go through DismissAsync, which hides the toast and then raises VisivelChanged
 * followed by OnDismiss.
 */
using System;
using MIVEMEX.Core;
using MIVEMEX.Core.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Notificacao visual pontual renderizada como container Bootstrap flutuante.
/// </summary>
public class FSToast : FSComponentBase, IDisposable
{
    /// <summary>
    /// Matched case-insensitively and stripped from caller attributes, so these names are set only
    /// by the component's own values in ToastContent.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "class",
        "role",
        "data-bs-autohide",
        "data-bs-delay",
        "data-fs-show"
    };

    /// <summary>
    /// Non-null only while an automatic dismissal is pending; CancelTimer cancels, disposes and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _timer;
    /// <summary>
    /// Keeps OnAfterRenderAsync, which runs after every render, from starting a second timer while
    /// one is pending.
    /// </summary>
    private bool _dismissalScheduled;

    [Inject] private IFSLocalizer Localizer { get; set; } = default!;
    [Parameter] public int ID_Componente { get; set; }
    [Parameter] public string? Titulo { get; set; }
    [Parameter] public string? Mensagem { get; set; }
    [Parameter] public string Tipo { get; set; } = "info";
    [Parameter] public string Posicao { get; set; } = "topo-direita";
    [Parameter] public bool MostrarAoCarregar { get; set; } = true;
    [Parameter] public bool Autohide { get; set; } = true;
    [Parameter] public int Delay { get; set; } = 5000;
    [Parameter] public bool Visivel { get; set; } = true;
    [Parameter] public EventCallback<bool> VisivelChanged { get; set; }
    [Parameter] public bool MostrarBotaoFechar { get; set; } = true;
    [Parameter] public string? CssClassContainer { get; set; }
    [Parameter] public string IconeSucesso { get; set; } = "bi bi-check-circle-fill";
    [Parameter] public string IconeErro { get; set; } = "bi bi-x-circle-fill";
    [Parameter] public string IconeAlerta { get; set; } = "bi bi-exclamation-triangle-fill";
    [Parameter] public string IconeInfo { get; set; } = "bi bi-info-circle-fill";
    [Parameter] public bool RenderizarContainer { get; set; } = true;
    [Parameter] public EventCallback OnDismiss { get; set; }

    /// <summary>
    /// A positive ID_Componente gives a stable id, for example 7 becomes "FSToast_7"; otherwise the
    /// id is built from EffectiveId.
    /// </summary>
    private string RootId => ID_Componente > 0 ? $"FSToast_{ID_Componente}" : $"{EffectiveId}_FSToast";

    /// <summary>
    /// Input is trimmed and lowercased first, so " Sucesso " maps to "success"; any unrecognised
    /// value falls back to "info".
    /// </summary>
    private string BootstrapType => Tipo.Trim().ToLowerInvariant() switch
    {
        "sucesso" or "success" => "success",
        "erro" or "error" or "danger" => "danger",
        "aviso" or "alerta" or "warning" => "warning",
        _ => "info"
    };

    /// <summary>
    /// Both flags must be true; either one false renders the toast without the "show" class and
    /// blocks the timer.
    /// </summary>
    private bool IsShown => Visivel && MostrarAoCarregar;

    /// <summary>
    /// An empty or whitespace title is replaced by a localised one keyed by type, for example
    /// "toast.danger", with the Portuguese text passed as the fallback.
    /// </summary>
    private string ResolvedTitle => string.IsNullOrWhiteSpace(Titulo)
        ? Localizer.Get($"toast.{BootstrapType}", BootstrapType switch
        {
            "success" => "Sucesso",
            "danger" => "Erro",
            "warning" => "Aviso",
            _ => "Informacao"
        })
        : Titulo;

    private string ResolvedMessage => string.IsNullOrWhiteSpace(Mensagem)
        ? Localizer.Get("toast.default_message", "Operacao concluida.")
        : Mensagem;

    private string IconClass => BootstrapType switch
    {
        "success" => IconeSucesso,
        "danger" => IconeErro,
        "warning" => IconeAlerta,
        _ => IconeInfo
    };

    /// <summary>
    /// A non-blank CssClassContainer replaces the position mapping entirely; an unknown Posicao
    /// gives the top-right layout.
    /// </summary>
    private string ResolvedContainerCssClass => !string.IsNullOrWhiteSpace(CssClassContainer)
        ? CssClassContainer!
        : Posicao.Trim().ToLowerInvariant() switch
        {
            "topo-esquerda" or "top-left" => "toast-container position-fixed top-0 start-0 p-3",
            "baixo-direita" or "bottom-right" => "toast-container position-fixed bottom-0 end-0 p-3",
            "baixo-esquerda" or "bottom-left" => "toast-container position-fixed bottom-0 start-0 p-3",
            "topo-centro" or "top-center" => "toast-container position-fixed top-0 start-50 translate-middle-x p-3",
            "bottom-center" or "baixo-centro" => "toast-container position-fixed bottom-0 start-50 translate-middle-x p-3",
            _ => "toast-container position-fixed top-0 end-0 p-3"
        };

    /// <summary>
    /// Yields null when there are no extra attributes; the copy keeps case-insensitive keys.
    /// </summary>
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes =>
        AdditionalAttributes?
            .Where(attribute => !ReservedAttributes.Contains(attribute.Key))
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Renderiza apenas o markup do Toast, reutilizado pelo container Bootstrap.</summary>
    private RenderFragment ToastContent => contentBuilder =>
    {
        contentBuilder.OpenElement(0, "div");
        contentBuilder.AddAttribute(1, "id", RootId);
        // For Tipo "erro" while shown this yields "toast fs-toast fs-toast--danger show"; while
        // hidden the null leaves only a trailing space.
        contentBuilder.AddAttribute(2, "class", "toast fs-toast fs-toast--" + BootstrapType + " " + (IsShown ? "show" : null));
        contentBuilder.AddAttribute(3, "role", "alert");
        contentBuilder.AddAttribute(4, "data-bs-autohide", Autohide.ToString().ToLowerInvariant());
        // A negative Delay is written as 0, the same clamp DismissAfterDelayAsync uses.
        contentBuilder.AddAttribute(5, "data-bs-delay", Math.Max(0, Delay));
        contentBuilder.AddAttribute(6, "data-fs-show", MostrarAoCarregar.ToString().ToLowerInvariant());
        contentBuilder.AddMultipleAttributes(7, SafeAdditionalAttributes);

        contentBuilder.OpenElement(8, "div");
        contentBuilder.AddAttribute(9, "class", "toast-header fs-toast__header");

        contentBuilder.OpenElement(10, "i");
        contentBuilder.AddAttribute(11, "class", IconClass);
        contentBuilder.AddAttribute(12, "aria-hidden", "true");
        contentBuilder.CloseElement();

        contentBuilder.OpenElement(13, "strong");
        contentBuilder.AddAttribute(14, "class", "me-auto");
        contentBuilder.AddContent(15, ResolvedTitle);
        contentBuilder.CloseElement();

        if (MostrarBotaoFechar)
        {
            contentBuilder.OpenElement(16, "button");
            contentBuilder.AddAttribute(17, "type", "button");
            contentBuilder.AddAttribute(18, "class", "btn-close");
            contentBuilder.AddAttribute(19, "data-bs-dismiss", "toast");
            contentBuilder.AddAttribute(20, "aria-label", Localizer["common.close"]);
            // Besides the Bootstrap data-bs-dismiss, the click runs DismissAsync so Visivel and
            // both callbacks stay in step with what the browser shows.
            contentBuilder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
            contentBuilder.CloseElement();
        }

        contentBuilder.CloseElement();

        contentBuilder.OpenElement(22, "div");
        contentBuilder.AddAttribute(23, "class", "toast-body");
        contentBuilder.AddContent(24, ResolvedMessage);
        contentBuilder.CloseElement();

        contentBuilder.CloseElement();
    };

    /// <summary>Renderiza o Toast, opcionalmente dentro de seu container Bootstrap.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Hidden) return;

        if (RenderizarContainer)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", RootId + "_container");
            builder.AddAttribute(2, "class", ResolvedContainerCssClass);
            builder.AddAttribute(3, "aria-live", "polite");
            builder.AddAttribute(4, "aria-atomic", "true");
            // The two branches use different sequence numbers, so switching RenderizarContainer
            // makes the diff treat the content as a different frame.
            builder.AddContent(5, ToastContent);
            builder.CloseElement();
            return;
        }

        builder.AddContent(6, ToastContent);
    }

    protected override void OnParametersSet()
    {
        // Cancels a pending dismissal once the toast is hidden, autohide is turned off or the
        // delay is no longer positive.
        if (!IsShown || !Autohide || Delay <= 0)
        {
            CancelTimer();
        }
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Scheduled only after rendering, so the delay starts once the toast is on screen; after a
        // dismissal Visivel is false, so no new timer starts until a parent shows it again.
        if (!_dismissalScheduled && IsShown && Autohide && Delay > 0)
        {
            _dismissalScheduled = true;
            _timer = new CancellationTokenSource();
            // Started without awaiting so the render cycle is not held up for the whole delay.
            _ = DismissAfterDelayAsync(_timer.Token);
        }

        return Task.CompletedTask;
    }

    private async Task DismissAfterDelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancelling the token ends the wait with OperationCanceledException, which the catch
            // below absorbs.
            await Task.Delay(Math.Max(0, Delay), cancellationToken);
            // The continuation after Task.Delay can run outside the renderer's context, so the
            // state change and StateHasChanged are marshalled back through InvokeAsync.
            await InvokeAsync(async () =>
            {
                await DismissAsync();
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
            // O callback automatico deixa de existir quando o componente e removido/dispensado manualmente.
        }
    }

    private async Task DismissAsync()
    {
        // Runs before the visibility check, so a pending timer is cleared even when the toast is
        // already hidden.
        CancelTimer();

        // A second call, for example a click racing the timer, returns here, so each dismissal
        // raises the callbacks only once.
        if (!Visivel)
        {
            return;
        }

        // Set locally before notifying, so the next render drops "show" even if no parent binds
        // VisivelChanged.
        Visivel = false;
        // VisivelChanged mantem compatibilidade com uso hibrido; OnDismiss sinaliza fechamento para quem controla a lista.
        await VisivelChanged.InvokeAsync(false);
        await OnDismiss.InvokeAsync();
    }
    private void CancelTimer()
    {
        _timer?.Cancel();
        _timer?.Dispose();
        _timer = null;
        // Clearing the flag lets a later show schedule a new timer; the null checks make repeated
        // calls harmless.
        _dismissalScheduled = false;
    }

    /// <summary>
    /// Stops a pending automatic dismissal when the component is removed.
    /// </summary>
    public void Dispose() => CancelTimer();
}
