using System.Collections.Generic;

namespace MIVEMEX.Core.Grid;

/// <summary>Result of a batch fetch.</summary>
public sealed record FSGridBatchResult<TItem>(IReadOnlyList<TItem> Items, bool HasMore, int? TotalCount = null, string? NextCursor = null);
