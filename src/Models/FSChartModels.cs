/*
 * Holds chart, combo box and Kanban records, plus a reader that flattens a value bound to a parent
 * field into a list of strings.
 */
namespace MIVEMEX.Core.Models;

public sealed record FSChartSeries(string Name, IReadOnlyList<decimal> Values, string? Color = null);
public sealed record FSComboBoxItem(string Value, string Texto, bool Disabled = false);

/// <summary>Leitura canônica de um valor ligado a um campo pai.</summary>
public static class FSDependencyValue
{
    public static IReadOnlyList<string> Read(object? raw, string? separator = null)
    {
        // A null or false value means nothing is selected, and true becomes the single entry
        // "true".
        if (raw is null or false) return Array.Empty<string>();
        if (raw is true) return new[] { "true" };
        // Collections other than strings are read item by item and merged, ignoring case for
        // duplicates, so ["A", "a;b"] gives ["A", "b"]; a single value is split on ";", "," and
        // the given separator, trimmed, with empty parts dropped and duplicates kept.
        return raw is System.Collections.IEnumerable items and not string
            ? items.Cast<object?>().SelectMany(item => Read(item, separator)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : (Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? "")
                .Split(new[] { ";", ",", string.IsNullOrEmpty(separator) ? ";" : separator }
                    .Distinct().ToArray(), StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}

/// <summary>Lane operacional do quadro Kanban.</summary>
public sealed record FSKanbanColumn(string Id, string Title, string Color = "#6c757d");

/// <summary>Item da lane indicada.</summary>
public sealed record FSKanbanCard(string Id, string ColumnId, string Title,
    string? Description = null, string? Badge = null, string? Color = null);
