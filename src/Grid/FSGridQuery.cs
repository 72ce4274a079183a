/*
 * Immutable request for one page of grid data, carrying paging, search text, a single sort column,
 * simple or advanced filters and an optional Offset.
 */
namespace MIVEMEX.Core.Grid
{
    public sealed record FSGridQuery(
        int PageIndex,
        int PageSize,
        string? Search = null,
        string? SortColumn = null,
        FSGridSortDirection SortDirection = FSGridSortDirection.None,
        IReadOnlyDictionary<string, string>? Filters = null,
        IReadOnlyDictionary<string, FSGridFilter>? AdvancedFilters = null,
        int? Offset = null);
}
