/*
 * Runs a grid query over an in-memory sequence: a free-text search across visible searchable
 * columns, then simple and advanced per-column filters, then an optional sort, and finally paging.
 * Each stage wraps the previous LINQ sequence, so nothing is evaluated until the array snapshot
 * taken after sorting, which yields both the page and the total count. Column matching goes by the
 * text each column formats, while sorting and date ranges use the column's raw value through a
 * shared comparer and date conversion. Group buckets a sequence by formatted value for grouped
 * views.
 */
using MIVEMEX.Core.Grid;

namespace MIVEMEX.Core.Grid;

public static class FSGridQueryProcessor
{
    public static FSGridResult<TItem> Apply<TItem>(
        IEnumerable<TItem> source,
        FSGridQuery query,
        IReadOnlyList<FSGridColumn<TItem>> columns,
        IFormatProvider? provider = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(columns);

        var items = source;
        // Search only looks at visible columns marked searchable; filters and sorting look up
        // names among all columns, hidden ones included.
        var visibleColumns = columns.Where(column => column.Visible).ToArray();
        var searchableColumns = visibleColumns.Where(column => column.Searchable).ToArray();

        // Name lookups are ordinal and case-sensitive; TryAdd keeps the first column when two
        // share a name, so a later duplicate is never filtered or sorted on.
        var columnsByName = new Dictionary<string, FSGridColumn<TItem>>(StringComparer.Ordinal);
        var filterableColumnsByName = new Dictionary<string, FSGridColumn<TItem>>(StringComparer.Ordinal);
        foreach (var column in columns)
        {
            columnsByName.TryAdd(column.Name, column);
            if (column.Filterable)
                filterableColumnsByName.TryAdd(column.Name, column);
        }

        // A blank or whitespace-only search is ignored. An item passes when any searchable
        // column's plain or display text contains the term, ignoring case under the current
        // culture; with no searchable columns nothing passes.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            items = items.Where(item => searchableColumns.Any(column =>
                column.FormatValue(item, provider).Contains(query.Search, StringComparison.CurrentCultureIgnoreCase) ||
                column.FormatDisplayValue(item, provider: provider).Contains(query.Search, StringComparison.CurrentCultureIgnoreCase)));
        }

        if (query.Filters is not null)
        {
            // Entries with blank values, and names with no filterable column, are skipped, so
            // unknown keys never narrow the result. Each remaining filter adds another Where, so
            // all of them must match.
            foreach (var filter in query.Filters.Where(pair => !string.IsNullOrWhiteSpace(pair.Value)))
            {
                if (!filterableColumnsByName.TryGetValue(filter.Key, out var column)) continue;
                items = items.Where(item => column.FormatValue(item, provider).Contains(filter.Value, StringComparison.CurrentCultureIgnoreCase));
            }
        }

        if (query.AdvancedFilters is not null)
        {
            // Advanced filters stack on top of the simple ones, again only for filterable columns.
            foreach (var (columnName, filter) in query.AdvancedFilters)
            {
                if (!filterableColumnsByName.TryGetValue(columnName, out var column)) continue;
                items = ApplyAdvancedFilter(items, column, filter, provider);
            }
        }

        // An unknown or blank sort column keeps the current order; any direction other than
        // Descending sorts ascending.
        if (!string.IsNullOrWhiteSpace(query.SortColumn) &&
            columnsByName.TryGetValue(query.SortColumn, out var sortColumn))
        {
            items = query.SortDirection == FSGridSortDirection.Descending
                ? items.OrderByDescending(sortColumn.Value, ValueComparer)
                : items.OrderBy(sortColumn.Value, ValueComparer);
        }

        // Materializing here runs search, filters and sort once; TotalCount is this filtered
        // length, not the page length.
        var filteredItems = items.ToArray();
        // Paging is clamped: a page size below 1 becomes 1 and a negative index becomes 0. An
        // explicit Offset wins over index times size, e.g. PageIndex 2 with PageSize 10 skips 20,
        // Offset 5 skips 5, and a negative Offset skips none.
        var actualPageSize = Math.Max(1, query.PageSize);
        var actualPageIndex = Math.Max(0, query.PageIndex);
        var pageItems = filteredItems
            .Skip(Math.Max(0, query.Offset ?? actualPageIndex * actualPageSize))
            .Take(actualPageSize)
            .ToArray();

        return new FSGridResult<TItem>(pageItems, filteredItems.Length);
    }

    /// <summary>
    /// Keys are formatted values compared case-insensitively, so "Open" and "open" share one group
    /// keyed by the first spelling seen; groups come back sorted by key, each keeping its items in
    /// source order.
    /// </summary>
    public static IReadOnlyList<FSGridGroup<TItem>> Group<TItem>(
        IEnumerable<TItem> source,
        FSGridColumn<TItem> column,
        IFormatProvider? provider = null) =>
        source
            .GroupBy(item => column.FormatValue(item, provider), StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new FSGridGroup<TItem>(group.Key, group.ToArray()))
            .ToArray();

    /// <summary>
    /// Each part set on the filter adds its own condition, so text, selected values and a date
    /// range must all hold together.
    /// </summary>
    private static IEnumerable<TItem> ApplyAdvancedFilter<TItem>(
        IEnumerable<TItem> source,
        FSGridColumn<TItem> column,
        FSGridFilter filter,
        IFormatProvider? provider)
    {
        if (!string.IsNullOrWhiteSpace(filter.Text))
        {
            source = source.Where(item =>
            {
                var value = column.FormatValue(item, provider);
                // Exact compares the whole formatted value, otherwise a substring is enough; both
                // ignore case.
                return filter.Exact
                    ? value.Equals(filter.Text, StringComparison.CurrentCultureIgnoreCase)
                    : value.Contains(filter.Text, StringComparison.CurrentCultureIgnoreCase);
            });
        }

        if (filter.SelectedValues is { Count: > 0 })
        {
            // Selected values match case-insensitively. For tag columns the item must carry every
            // selected tag, e.g. selecting a and b rejects an item tagged only a; for other
            // columns the formatted value must equal any one of them.
            var selected = filter.SelectedValues.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            source = source.Where(item =>
            {
                var formatted = column.FormatValue(item, provider);
                return column.FilterKind == FSGridFilterKind.Tags
                    ? selected.All(value => column.TagValues(formatted).Contains(value, StringComparer.CurrentCultureIgnoreCase))
                    : selected.Contains(formatted);
            });
        }

        // Either bound alone is enough. Both bounds are inclusive, and items whose raw value
        // cannot be read as a date are dropped whenever a range is set.
        if (filter.Start.HasValue || filter.End.HasValue)
        {
            source = source.Where(item =>
            {
                if (!TryGetDate(column.Value(item), out var value)) return false;
                if (filter.Start is not null && value < filter.Start.Value) return false;
                if (filter.End is not null) return value <= filter.End.Value;
                return true;
            });
        }

        return source;
    }

    /// <summary>
    /// DateTime and DateOnly go through the DateTimeOffset constructor, which applies the local
    /// offset unless the DateTime is UTC; anything else is parsed from its ToString text under the
    /// current culture, and null fails.
    /// </summary>
    private static bool TryGetDate(object? raw, out DateTimeOffset value)
    {
        switch (raw)
        {
            case DateTimeOffset dateTimeOffset:
                value = dateTimeOffset;
                return true;
            case DateTime dateTime:
                value = new DateTimeOffset(dateTime);
                return true;
            case DateOnly dateOnly:
                value = new DateTimeOffset(dateOnly.ToDateTime(TimeOnly.MinValue));
                return true;
            default:
                return DateTimeOffset.TryParse(raw?.ToString(), out value);
        }
    }

    /// <summary>
    /// Shared comparer for sorting raw column values of mixed or null types.
    /// </summary>
    internal static IComparer<object?> ValueComparer { get; } = FSGridObjectComparer.Instance;

    private sealed class FSGridObjectComparer : IComparer<object?>
    {
        public static FSGridObjectComparer Instance { get; } = new();

        /// <summary>
        /// Nulls sort before everything. Values whose CompareTo throws ArgumentException, such as
        /// an int against a string, fall back to a case-insensitive comparison of their ToString
        /// text, as do values that are not IComparable.
        /// </summary>
        public int Compare(object? x, object? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            if (x is IComparable comparable)
            {
                try
                {
                    return comparable.CompareTo(y);
                }
                catch (ArgumentException)
                {
                }
            }

            return StringComparer.CurrentCultureIgnoreCase.Compare(x.ToString(), y.ToString());
        }
    }
}
