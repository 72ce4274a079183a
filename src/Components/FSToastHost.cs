/*
 * Shows toast notifications from the injected service in one fixed-position container. It
 * subscribes to the service's add and remove events when initialized and unsubscribes on disposal.
 * Each added message goes to the end of a list, and once the list is over the visible cap the
 * oldest are dismissed first. A message with a positive duration gets a cancellable delay that
 * dismisses it later. Dismissing removes the message, cancels and disposes any timer for it, and
 * requests a re-render through InvokeAsync, because service events and timers can fire outside the
 * renderer's context.
 */
using MIVEMEX.Core.Notifications;
using Microsoft.AspNetCore.Components;

namespace MIVEMEX.Core.Components;

public class FSToastHost : ComponentBase, IDisposable
{
    [Inject] private IFSToastService ToastService { get; set; } = default!;
    [Parameter] public string Posicao { get; set; } = "top-end";
    [Parameter] public int MaximoVisiveis { get; set; } = 5;
    private readonly List<FSToastMessage> _messages = new();
    /// <summary>
    /// Keyed by message id; an entry exists only while that message still has a pending
    /// auto-dismiss delay.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _timers = new();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "toast-container position-fixed " + PositionClass + " p-3");
        __builder.AddAttribute(2, "style", "z-index:1090");
        __builder.AddAttribute(3, "aria-live", "polite");
        __builder.AddAttribute(4, "aria-atomic", "false");
        foreach (var message in _messages)
        {
            __builder.OpenComponent<FSToast>(5);
            __builder.AddComponentParameter(6, "Titulo", message.Title);
            __builder.AddComponentParameter(7, "Mensagem", message.Message);
            __builder.AddComponentParameter(8, "Tipo", message.Type);
            __builder.AddComponentParameter(9, "MostrarBotaoFechar", message.Dismissible);
            // Autohide is off because this host runs its own timers and removes the message
            // itself.
            __builder.AddComponentParameter(10, "Autohide", false);
            __builder.AddComponentParameter(11, "RenderizarContainer", false);
            __builder.AddComponentParameter(12, "OnDismiss", EventCallback.Factory.Create(this, () => Dismiss(message.Id)));
            // Keying by id keeps each FSToast instance tied to its message when older entries are
            // removed from the front of the list.
            __builder.SetKey(message.Id);
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Any unrecognized value, including the default "top-end", falls through to the top-right
    /// placement.
    /// </summary>
    private string PositionClass => Posicao.ToLowerInvariant() switch
    {
        "top-start" => "top-0 start-0",
        "bottom-start" => "bottom-0 start-0",
        "bottom-end" => "bottom-0 end-0",
        _ => "top-0 end-0"
    };

    protected override void OnInitialized()
    {
        ToastService.MessageAdded += Add;
        ToastService.MessageRemoved += Dismiss;
    }

    private void Add(FSToastMessage message)
    {
        _messages.Add(message);
        while (_messages.Count > Math.Max(1, MaximoVisiveis)) Dismiss(_messages[0].Id);
        if (message.Duration is { } duration && duration > TimeSpan.Zero) StartTimer(message.Id, duration);
        InvokeAsync(StateHasChanged);
    }

    private void StartTimer(Guid id, TimeSpan duration)
    {
        var source = new CancellationTokenSource();
        _timers[id] = source;
        _ = Task.Run(async () =>
        {
            try
            {
                // A Dismiss or Dispose that runs before the delay ends cancels the token, and the
                // resulting OperationCanceledException is swallowed so the task ends quietly.
                await Task.Delay(duration, source.Token);
                await InvokeAsync(() => Dismiss(id));
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void Dismiss(Guid id)
    {
        _messages.RemoveAll(item => item.Id == id);
        // Remove finds a source only while a delay is pending, so dismissing a message without a
        // duration just removes it from the list.
        if (_timers.Remove(id, out var source)) { source.Cancel(); source.Dispose(); }
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        ToastService.MessageAdded -= Add;
        ToastService.MessageRemoved -= Dismiss;
        // Cancelling here ends pending delays so they do not call Dismiss after disposal.
        foreach (var source in _timers.Values) { source.Cancel(); source.Dispose(); }
    }
}
