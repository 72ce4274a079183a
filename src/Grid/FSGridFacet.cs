/*
 * Describes a request for one column's facet values under a grid query, with an optional search
 * and a default limit of 200, plus its counted result.
 */
namespace MIVEMEX.Core.Grid;

public sealed record FSGridFacetQuery(
    string ColumnName,
    FSGridQuery Query,
    string? Search = null,
    int Limit = 200);

public sealed record FSGridFacetValue(string Value, int Count);

public sealed record FSGridFacetResult(
    IReadOnlyList<FSGridFacetValue> Values,
    int TotalCount,
    bool HasMore = false);
