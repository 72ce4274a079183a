namespace MIVEMEX.Core.Grid;

// Handed in by the grid's caller; without one the grid works over its in-memory Itens.
public interface IFSGridDataProvider<TItem>
{
    Task<FSGridResult<TItem>> QueryAsync(FSGridQuery query, CancellationToken cancellationToken);
}

public interface IFSGridIncrementalProvider<TItem> : IFSGridDataProvider<TItem>
{
    Task<FSGridBatchResult<TItem>> QueryBatchAsync(FSGridBatchQuery query, CancellationToken cancellationToken);
}

public interface IFSGridDetailProvider<TItem>
{
    Task<FSGridDetailResult> QueryDetailsAsync(FSGridDetailQuery<TItem> query, CancellationToken cancellationToken);
}

public interface IFSGridFacetProvider<TItem>
{
    Task<FSGridFacetResult> QueryFacetsAsync(FSGridFacetQuery query, CancellationToken cancellationToken);
}

public interface IFSGridExportProvider<TItem>
{
    IAsyncEnumerable<TItem> ExportAsync(FSGridExportRequest request, CancellationToken cancellationToken);
}
