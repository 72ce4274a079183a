/*
 * Immutable page of grid items plus the count before paging.
 */
namespace MIVEMEX.Core.Grid;

public sealed record FSGridResult<TItem>(IReadOnlyList<TItem> Items, int TotalCount)
{
    public static FSGridResult<TItem> Empty { get; } = new(Array.Empty<TItem>(), 0);
}
