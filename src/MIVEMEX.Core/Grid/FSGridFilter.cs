namespace MIVEMEX.Core.Grid;

public sealed record FSGridFilter(string? Text = null, bool Exact = false, IReadOnlyList<string>? SelectedValues = null,
    DateTimeOffset? Start = null, DateTimeOffset? End = null);
