/*
 * Selects one parent's detail rows and checks that their keys are non-blank and unique, throwing
 * ArgumentException otherwise. The records carry the resulting rows, either alone or with the
 * parent item and its key.
 */
namespace MIVEMEX.Core.Grid;

public sealed record FSGridDetailResult(IReadOnlyList<FSGridDetailRow> Rows);

public sealed record FSGridDetailContext<TItem>(
    TItem Parent,
    string ParentKey,
    IReadOnlyList<FSGridDetailRow> Rows);

public static class FSGridDetailData
{
    public static IReadOnlyList<FSGridDetailRow> ForParent(
        IEnumerable<FSGridDetailRow> rows,
        string parentColumn,
        string parentKey)
    {
        // The input is materialized once, so it is enumerated only once across the empty check,
        // the column check and the filter.
        var allRows = rows.ToArray();
        if (allRows.Length == 0)
        {
            return Array.Empty<FSGridDetailRow>();
        }

        // Every row must hold the parent column, not just the matching rows, so a single row
        // without it fails the whole call.
        if (string.IsNullOrWhiteSpace(parentColumn) ||
            allRows.Any(row => !row.Values.ContainsKey(parentColumn)))
        {
            throw new ArgumentException("A parent column is required for local details.");
        }

        // Values are compared as invariant-culture strings using ordinal comparison, so a stored 7
        // matches the key "7".
        return Validate(allRows
            .Where(row => string.Equals(
                Convert.ToString(row.Values[parentColumn], System.Globalization.CultureInfo.InvariantCulture),
                parentKey,
                StringComparison.Ordinal))
            .ToArray());
    }

    public static IReadOnlyList<FSGridDetailRow> Validate(IReadOnlyList<FSGridDetailRow> rows)
    {
        // A distinct count below the row count means a duplicate key; keys that differ only by
        // case count as distinct.
        if (rows.Any(row => string.IsNullOrWhiteSpace(row.Key)) ||
            rows.Select(row => row.Key).Distinct(StringComparer.Ordinal).Count() != rows.Count)
        {
            throw new ArgumentException("Detail keys must be unique per parent.");
        }

        return rows.ToArray();
    }
}
