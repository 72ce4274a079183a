/*
 * Loads and renders the expandable detail area under grid rows. Each expanded key has a
 * DetailState in _details holding its Loading, Running and Failed flags, its rows and a
 * cancellation source. LoadPendingDetailsAsync starts every state that is marked Loading but not
 * yet Running, and LoadDetailAsync fetches rows either from DetailProvider or from the local
 * DetailRows filtered by parent key. After the await, a result is stored only if the same state
 * object is still registered under the key, so a retry or disposal discards late answers.
 * DetailButton draws the toggle and DetailContent draws whichever view the state calls for.
 */
using MIVEMEX.Core.Grid;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem>
{
    private async Task<bool> LoadDetailAsync(string key, DetailState state)
    {
        // Running blocks a second concurrent load of the same state, and a state not marked
        // Loading has nothing to fetch; false tells the caller nothing changed.
        if (state.Running || !state.Loading)
        {
            return false;
        }

        // Set before the first await so any overlapping call on this state already sees it as
        // running.
        state.Running = true;
        var cancellationToken = state.Cancellation.Token;

        try
        {
            // With a provider, the query carries the parent item, the key and DetailRowChavePai;
            // without one, rows come from the in-memory DetailRows.
            var result = DetailProvider is { } provider
                ? await provider.QueryDetailsAsync(new FSGridDetailQuery<TItem>(state.Parent, key, DetailRowChavePai), cancellationToken)
                : new FSGridDetailResult(FSGridDetailData.ForParent(
                    DetailRows,
                    DetailRowChavePai,
                    key));
            // Identity check: RetryDetailAsync replaces the entry under this key, so a load for
            // the old state lands here and is dropped. The finally block still clears its flags.
            if (_disposed || cancellationToken.IsCancellationRequested ||
                !_details.TryGetValue(key, out var current) || !ReferenceEquals(current, state))
            {
                return false;
            }

            state.Rows = FSGridDetailData.Validate(result.Rows);
            // Clearing Failed lets a successful retry remove the error view.
            state.Failed = false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation from this state's own token is treated as silent; an
            // OperationCanceledException from elsewhere reaches the general catch and counts as a
            // failure.
            return false;
        }
        catch
        {
            // Other failures mark the state Failed with no rows, so DetailContent shows the error
            // and retry button, unless the grid was disposed or the load cancelled.
            if (_disposed || cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            state.Failed = true;
            state.Rows = Array.Empty<FSGridDetailRow>();
        }
        finally
        {
            // Runs on every path, including the early returns, so a state is never left stuck as
            // Running or showing the loading message.
            state.Loading = false;
            state.Running = false;
        }

        // True means this state's visible content changed and a re-render is worth doing.
        return true;
    }

    private async Task LoadPendingDetailsAsync()
    {
        // Snapshot with ToArray so the loop does not enumerate _details while loads and retries
        // change it.
        var pending = _details.Where(pair => pair.Value.Loading && !pair.Value.Running).ToArray();
        if (pending.Length == 0)
        {
            return;
        }

        // All pending loads run concurrently, and StateHasChanged is called once afterwards, only
        // if at least one load actually updated its state.
        var results = await Task.WhenAll(pending.Select(pair => LoadDetailAsync(pair.Key, pair.Value)));
        if (!_disposed && results.Any(value => value))
        {
            StateHasChanged();
        }
    }

    private async Task RetryDetailAsync(TItem item)
    {
        var key = KeySelector(item);
        // Retry applies only to rows that are currently expanded.
        if (!_detailExpanded.Contains(key))
        {
            return;
        }

        // Cancelling the old source makes its in-flight load return without writing, and the new
        // state stored below fails its identity check.
        if (_details.Remove(key, out var previous))
        {
            previous.Cancellation.Cancel();
            previous.Cancellation.Dispose();
        }

        var state = new DetailState(item);
        _details[key] = state;
        // This runs from an EventCallback, so Blazor re-renders once the returned task completes;
        // no explicit StateHasChanged is needed.
        await LoadDetailAsync(key, state);
    }

    /// <summary>
    /// The surface argument lets the same row be rendered in more than one place with distinct
    /// aria-controls targets.
    /// </summary>
    private RenderFragment DetailButton(TItem item, string surface) => builder =>
    {
        var expanded = DetailExpanded(item);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn btn-sm btn-outline-secondary fs-grid-detail-toggle");
        builder.AddAttribute(3, "aria-expanded", expanded ? "true" : "false");
        builder.AddAttribute(4, "aria-controls", DetailId(item, surface));
        builder.AddAttribute(5, "aria-label", GridDataText(expanded ? "collapse" : "expand") + ": " + KeySelector(item));
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, () => ToggleDetailAsync(item)));
        // The toggle is disabled while a grid operation is in progress.
        builder.AddAttribute(7, "disabled", _operationBusy);
        builder.OpenElement(8, "i");
        builder.AddAttribute(9, "class", expanded ? "bi bi-chevron-down" : "bi bi-chevron-right");
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment DetailContent(TItem item, string surface) => builder =>
    {
        var key = KeySelector(item);
        // A row with no DetailState renders nothing, not even the wrapper div.
        if (!_details.TryGetValue(key, out var state))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", state.Id + "-" + surface);
        builder.AddAttribute(2, "class", "fs-grid-detail-content");
        builder.AddAttribute(3, "role", "region");
        builder.AddAttribute(4, "aria-label", GridDataText("details") + ": " + key);
        builder.AddAttribute(5, "aria-busy", state.Loading ? "true" : "false");
        // Precedence is loading, then error, then custom template, then the empty message, then
        // the nested grid. Each branch uses its own fixed sequence numbers so Blazor diffing can
        // match elements across renders.
        if (state.Loading)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "role", "status");
            builder.AddContent(8, GridDataText("loading"));
            builder.CloseElement();
        }
        else if (state.Failed)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "fs-grid-detail-error text-danger");
            builder.AddAttribute(11, "role", "status");
            builder.AddContent(12, GridDataText("detail_error"));
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "btn btn-sm btn-link fs-grid-detail-retry");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, () => RetryDetailAsync(item)));
            builder.AddContent(17, GridDataText("retry"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (DetailTemplate is not null)
        {
            // A custom template receives the parent, key and rows even when there are no rows, so
            // the built-in empty message applies only without a template.
            builder.AddContent(18, DetailTemplate(new FSGridDetailContext<TItem>(state.Parent, key, state.Rows)));
        }
        else if (state.Rows.Count == 0)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "fs-grid-detail-empty");
            builder.AddAttribute(21, "role", "status");
            builder.AddContent(22, GridDataText("empty"));
            builder.CloseElement();
        }
        else
        {
            // Nested grid over FSGridDetailRow with toolbar, search, bulk actions, paging and
            // sorting turned off, keyed by each row's Key.
            builder.OpenComponent<FSGrid<FSGridDetailRow>>(23);
            builder.AddAttribute(24, nameof(Id), state.Id + "-" + surface + "-grid");
            builder.AddAttribute(25, nameof(Itens), state.Rows);
            builder.AddAttribute(26, nameof(Colunas), DetailItems);
            builder.AddAttribute(27, nameof(KeySelector), (Func<FSGridDetailRow, string>)(row => row.Key));
            builder.AddAttribute(28, nameof(HabilitarToolbar), false);
            builder.AddAttribute(29, nameof(HabilitarBuscaToolbar), false);
            builder.AddAttribute(30, nameof(HabilitarAcoesLote), false);
            builder.AddAttribute(31, nameof(HabilitarPaginacao), false);
            // The page size equals the row count so every row fits on one page, for example 37
            // rows give 37. The lower bound of 1 only guards the value, since the empty case is
            // handled above.
            builder.AddAttribute(32, nameof(ItensPorPagina), Math.Max(1, state.Rows.Count));
            builder.AddAttribute(33, nameof(HabilitarOrdenacao), false);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };
}
