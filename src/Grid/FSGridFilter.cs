/*
 * Holds one column's filter state and a normalized copy with blank parts removed.
 */
namespace MIVEMEX.Core.Grid;

public sealed record FSGridFilter(string? Text = null, bool Exact = false, IReadOnlyList<string>? SelectedValues = null,
    DateTimeOffset? Start = null, DateTimeOffset? End = null)
{
    public FSGridFilter Normalize()
    {
        var text = string.IsNullOrWhiteSpace(Text) ? null : Text.Trim();
        var values = SelectedValues?.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Exact is kept only when trimmed text remains. Values are deduplicated
        // case-insensitively, and an empty list becomes null.
        return new(text, Exact && text is not null, values is { Length: > 0 } ? values : null, Start, End);
    }
}
