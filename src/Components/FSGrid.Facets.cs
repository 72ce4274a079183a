/*
 * Loads the option values (facets) shown in column filters, and disposes the grid's cancellation
 * sources. RefreshFacetsAsync cancels the previous round, clears every cache and starts one load
 * per eligible column. It starts a second, search-filtered "menu" load when that column's menu
 * search has text. LoadFacetAsync bumps a per-key version so only the newest response for a key is
 * stored, and it records loading and error state per key. Values come from a facet provider, or
 * are built from Itens when the grid has no Provider.
 */
using MIVEMEX.Core.Grid;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem>
{
    [Parameter] public IFSGridFacetProvider<TItem>? FacetProvider { get; set; }

    private IFSGridFacetProvider<TItem>? EffectiveFacetProvider
    {
        // An explicit FacetProvider wins over a Provider that happens to implement the facet
        // interface.
        get => FacetProvider ?? Provider as IFSGridFacetProvider<TItem>;
    }

    private FSGridQuery CurrentQuery()
    {
        // The page size is floored at 1. The filters are copied into new dictionaries, so the
        // query stays fixed if the grid's filters change during an await.
        return new(_pageIndex, Math.Max(1, ItensPorPagina), _search, _sortColumn, _sortDirection,
            new Dictionary<string, string>(_filters), _advancedFilters.ToDictionary(pair => pair.Key, pair => pair.Value.Normalize()));
    }

    private async Task RefreshFacetsAsync(FSGridQuery query)
    {
        _facetCancellation?.Cancel();
        _facetCancellation?.Dispose();
        _facetCancellation = new CancellationTokenSource();
        var token = _facetCancellation.Token;
        _facets.Clear();
        _facetMenus.Clear();
        _facetErrors.Clear();
        _facetLoading.Clear();
        // Records the provider and limit this round of facets was built with.
        _loadedFacetProvider = EffectiveFacetProvider;
        _loadedFacetLimit = LimiteOpcoesFiltro;
        // A column qualifies when it is Filterable and either column filters are enabled or it is
        // a toolbar option filter.
        await Task.WhenAll(Colunas.Where(column => column.Filterable && (ColumnFiltersEnabled || column.ToolbarOptionFilter))
            .SelectMany(column => string.IsNullOrWhiteSpace(FilterMenuSearch(column.Name))
                ? new[] { LoadFacetAsync(column, query, false, token) }
                : new[] { LoadFacetAsync(column, query, false, token), LoadFacetAsync(column, query, true, token) }));
    }

    private async Task LoadFacetAsync(FSGridColumn<TItem> column, FSGridQuery query, bool menu, CancellationToken token)
    {
        var key = column.Name + (menu ? "|menu" : "|all");
        // Example: the first load of "Nome|all" gets version 1 and a second one started before it
        // returns gets 2. When the first load finishes, 1 != 2, so its result, error and
        // loading-flag changes are skipped.
        var version = _facetVersions.GetValueOrDefault(key) + 1;
        _facetVersions[key] = version;
        _facetLoading.Add(key);
        _facetErrors.Remove(key);
        try
        {
            // The option limit is clamped to 1..2000, so 0 becomes 1 and 5000 becomes 2000. Search
            // text is sent only for the menu load.
            var facetQuery = new FSGridFacetQuery(
                column.Name,
                FSGridFacets.QueryForColumn(query, column.Name),
                menu ? FilterMenuSearch(column.Name) : null,
                Math.Clamp(LimiteOpcoesFiltro, 1, 2000));
            FSGridFacetResult result;
            if (EffectiveFacetProvider is { } provider)
            {
                result = await provider.QueryFacetsAsync(facetQuery, token);
            }
            else if (Provider is null)
            {
                result = FSGridFacets.Build(Itens, Colunas, facetQuery, Culture, Services.GetService<MIVEMEX.Core.Localization.IFSLocalizer>());
            }
            else
            {
                throw new InvalidOperationException("Facet provider required");
            }

            if (_disposed || token.IsCancellationRequested || _facetVersions.GetValueOrDefault(key) != version) return;
            // Blank values and negative counts are dropped, and values differing only by case are
            // collapsed, keeping the first. The list is cut to the limit and TotalCount is floored
            // at 0.
            var values = result.Values
                .Where(value => !string.IsNullOrWhiteSpace(value.Value) && value.Count >= 0)
                .DistinctBy(value => value.Value, StringComparer.CurrentCultureIgnoreCase)
                .Take(Math.Clamp(LimiteOpcoesFiltro, 1, 2000))
                .ToArray();
            (menu ? _facetMenus : _facets)[column.Name] = result with { Values = values, TotalCount = Math.Max(0, result.TotalCount) };
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch
        {
            // Only the newest load for the key may record an error. It also removes that key's
            // stale cached values.
            if (!_disposed && !token.IsCancellationRequested && _facetVersions.GetValueOrDefault(key) == version)
            {
                _facetErrors.Add(key);
                (menu ? _facetMenus : _facets).Remove(column.Name);
            }
        }
        finally
        {
            // An older load finishing must not clear the loading flag that a newer load for the
            // same key set.
            if (_facetVersions.GetValueOrDefault(key) == version) _facetLoading.Remove(key);
        }
    }

    private async Task FilterMenuSearchChangedAsync(string name, ChangeEventArgs args)
    {
        // A null input value is stored as an empty search.
        _filterMenuSearch[name] = args.Value?.ToString() ?? "";
        var column = Colunas.FirstOrDefault(column => column.Name == name);
        // Uses the current round's token so the next RefreshFacetsAsync also cancels this search.
        // Unknown column names are ignored.
        if (column is not null) await LoadFacetAsync(column, CurrentQuery(), true, _facetCancellation?.Token ?? CancellationToken.None);
    }

    private async Task RetryFacetsAsync() => await RefreshFacetsAsync(CurrentQuery());

    private IReadOnlyList<string> FacetValues(FSGridColumn<TItem> column, bool menu = false)
    {
        // Menu values are used only while search text is present; otherwise the full facet list is
        // returned.
        var source = menu && !string.IsNullOrWhiteSpace(FilterMenuSearch(column.Name)) ? _facetMenus : _facets;
        return (source.GetValueOrDefault(column.Name)?.Values ?? Array.Empty<FSGridFacetValue>()).Select(value => value.Value).ToArray();
    }

    /// <summary>
    /// Returns null when the column has no facets, the TotalCount for a null value, or the matched
    /// count. An unmatched value gives 0 when the list is complete, but null when HasMore says the
    /// count is unknown.
    /// </summary>
    private int? FacetCount(FSGridColumn<TItem> column, string value)
    {
        if (!_facets.TryGetValue(column.Name, out var facet)) return null;
        if (value is null) return facet.TotalCount;
        var item = facet.Values.FirstOrDefault(item => item.Value.Equals(value, StringComparison.CurrentCultureIgnoreCase));
        return item?.Count ?? (facet.HasMore ? null : 0);
    }

    public void Dispose()
    {
        // Set first so loads resuming after their await see disposal and skip writing.
        _disposed = true;
        _facetCancellation?.Cancel();
        _facetCancellation?.Dispose();
        DisposeDetails();
        DisposeFlow();
        DisposePreferences();
        DisposeExport();
    }

    private void DisposeDetails()
    {
        foreach (var state in _details.Values)
        {
            state.Cancellation.Cancel();
            state.Cancellation.Dispose();
        }
        _details.Clear();
    }

    private void DisposeFlow()
    {
        CancelIncremental();
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
    }

    private void DisposePreferences()
    {
        // Unsubscribes only if a subscription was made.
        if (_preferenceAuthentication is not null)
        {
            _preferenceAuthentication.AuthenticationStateChanged -= PreferenceAuthenticationChanged;
        }
    }

    private void DisposeExport()
    {
        _exportCancellation?.Cancel();
        _exportCancellation?.Dispose();
    }
}
