/*
 * Bundles a grid query, an export scope and the names of grouping columns.
 */
namespace MIVEMEX.Core.Grid;

public sealed record FSGridExportRequest(
    FSGridQuery Query,
    FSGridExportScope Scope,
    IReadOnlyList<string> GroupColumns);
