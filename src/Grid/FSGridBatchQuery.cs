/*
 * Bundles a grid query with offset/limit paging and optional cursor settings.
 */
namespace MIVEMEX.Core.Grid;

public sealed record FSGridBatchQuery(
    FSGridQuery Query,
    int Offset,
    int Limit,
    string? Cursor = null,
    string? CursorField = null,
    string? CursorParameter = "FSCursor",
    string? OrderBy = null);
