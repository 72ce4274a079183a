/*
 * Renders no markup of its own and mirrors its parameters into the browser by calling
 * `MIVEMEX_Core.dependencyRegister` after each render, keyed by a per-instance registration
 * string. It also passes a .NET object reference, so script can call `SetActiveAsync`, which
 * forwards the flag to `Changed`. When no `IJSRuntime` can be resolved, rendering skips
 * registration entirely. Disposal unregisters only after a register call has completed, ignores
 * errors from a runtime that is shutting down, and always releases the object reference.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components;

public class FSDependencyObserver : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The "N" format yields 32 hex digits without hyphens; the same string keys both the register
    /// and unregister calls for this instance.
    /// </summary>
    private readonly string registration = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Created on the first render that reaches script and reused afterwards, so script keeps one
    /// stable callback target.
    /// </summary>
    private DotNetObjectReference<FSDependencyObserver>? reference;
    /// <summary>
    /// Becomes true only once a register call returns; a call that throws leaves it unchanged.
    /// </summary>
    private bool initialized;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    }

    [Parameter, EditorRequired]
    public string RootId { get; set; } = string.Empty;

    [Parameter]
    public string? Token { get; set; }

    [Parameter]
    public int ParentId { get; set; }

    [Parameter]
    public string? Children { get; set; }

    [Parameter]
    public IReadOnlyList<string> Values { get; set; } = Array.Empty<string>();

    [Parameter]
    public string? Response { get; set; }

    [Parameter]
    public bool Hidden { get; set; }

    [Parameter]
    public bool Active { get; set; } = true;

    [Parameter]
    public EventCallback<bool> Changed { get; set; }

    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// Looked up through `GetService` so a missing runtime yields null instead of an injection
    /// failure.
    /// </summary>
    private IJSRuntime? JS =>
        Services.GetService(typeof(IJSRuntime)) as IJSRuntime;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (JS is null)
        {
            return;
        }

        // Registration runs after every render, not only the first, so changed parameters are
        // re-sent under the same registration key.
        reference ??= DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync(
            "MIVEMEX_Core.dependencyRegister",
            registration,
            RootId,
            Token,
            ParentId,
            Children,
            Values,
            Response,
            Hidden,
            Active,
            reference);
        initialized = true;
    }

    /// <summary>
    /// Called from script through `reference` when dependency rules change this field's activity.
    /// </summary>
    [JSInvokable]
    public Task SetActiveAsync(bool active) => Changed.InvokeAsync(active);

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Unregister is skipped when no registration ever completed.
            if (initialized && JS is not null)
            {
                await JS.InvokeVoidAsync("MIVEMEX_Core.dependencyUnregister", registration);
            }
        }
        catch (Exception ex) when (
            ex is JSDisconnectedException ||
            ex is InvalidOperationException ||
            ex is TaskCanceledException)
        {
            // Circuit or JS runtime is already shutting down; nothing more to do.
        }
        finally
        {
            // Placed in `finally` so the reference is released even when unregistering is skipped
            // or throws.
            reference?.Dispose();
        }
    }
}
