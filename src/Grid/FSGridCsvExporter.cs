/*
 * Builds a semicolon-separated CSV as bytes from the visible columns: first a quoted header of
 * titles, then one quoted row per item. Each cell is the column's display value, passed through
 * FSGridExportText.Clean and then CsvSafe. Excel-compatible mode adds a "sep=;" hint line and
 * writes UTF-16 instead of UTF-8, with a byte-order mark in both cases.
 */
using System.Text;

namespace MIVEMEX.Core.Grid;

public static class FSGridCsvExporter
{
    public static byte[] Export<TItem>(IEnumerable<TItem> items, IEnumerable<FSGridColumn<TItem>> columns, IFormatProvider? provider = null, Localization.IFSLocalizer? localizer = null) => Export(items, columns, provider, localizer, false);

    public static byte[] Export<TItem>(IEnumerable<TItem> items, IEnumerable<FSGridColumn<TItem>> columns, IFormatProvider? provider, Localization.IFSLocalizer? localizer, bool excelCompatible)
    {
        var visible = columns.Where(column => column.Visible).ToArray();
        var builder = new StringBuilder();
        if (excelCompatible) builder.AppendLine("sep=;");
        builder.AppendLine(string.Join(';', visible.Select(column => Escape(column.Title))));
        foreach (var item in items)
            builder.AppendLine(string.Join(';', visible.Select(column => Escape(FSGridExportText.CsvSafe(FSGridExportText.Clean(column.FormatDisplayValue(item, localizer, provider)))))));
        var encoding = excelCompatible ? Encoding.Unicode : Encoding.UTF8;
        return encoding.GetPreamble().Concat(encoding.GetBytes(builder.ToString())).ToArray();
    }

    /// <summary>
    /// Doubles inner quotes and wraps the value, so a"b becomes "a""b", keeping semicolons and line
    /// breaks inside one cell.
    /// </summary>
    private static string Escape(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
