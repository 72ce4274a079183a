/*
 * Builds a title from the first item's value in a named column, falling back to a fixed text when
 * there are no items, no matching column or only blank values.
 */
using MIVEMEX.Core.Localization;

namespace MIVEMEX.Core.Grid;

public static class FSGridTitle
{
    public static string Resolve<TItem>(
        string fallback,
        string? name,
        string? prefix,
        IReadOnlyList<TItem> items,
        IReadOnlyList<FSGridColumn<TItem>> columns,
        IFSLocalizer? localizer = null,
        IFormatProvider? culture = null)
    {
        // The name is trimmed and matched ignoring case; display text is preferred over the plain
        // formatted value, and a null prefix adds nothing.
        if (items.Count == 0 || string.IsNullOrWhiteSpace(name)) return fallback;
        var column = columns.FirstOrDefault(candidate => candidate.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (column is null) return fallback;
        var value = column.FormatDisplayValue(items[0], localizer, culture);
        if (string.IsNullOrWhiteSpace(value)) value = column.FormatValue(items[0], culture);
        return string.IsNullOrWhiteSpace(value) ? fallback : prefix + value;
    }
}
