/*
 * Builds the inline CSS for a column's toolbar filter chip from per-value or default colors. Each
 * color goes through FSCssSecurity.Color together with a fallback.
 */
using MIVEMEX.Core.Security;

namespace MIVEMEX.Core.Grid;

public static class FSGridFilterAppearance
{
    public static string Style<T>(FSGridColumn<T> column, string value)
    {
        // Background comes from the per-value color, then the default, only when ToolbarColored is
        // set; otherwise it is transparent.
        var background = column.ToolbarColored
            ? FSCssSecurity.Color(ColorFor<T>(column.ToolbarFilterColors, value)
                ?? column.ToolbarFilterDefaultColor, "transparent")
            : "transparent";
        var text = FSCssSecurity.Color(column.ToolbarFilterDefaultTextColor, "inherit");
        // The action color falls back to the chip background when colored, or to the Bootstrap
        // primary variable otherwise.
        var action = FSCssSecurity.Color(ColorFor<T>(column.ToolbarFilterActionColors, value)
                ?? column.ToolbarFilterDefaultActionColor,
                column.ToolbarColored ? background : "var(--bs-primary)");
        return $"background-color:{background};border-color:{background};" +
            $"--fs-grid-toolbar-filter-bg:{background};" +
            $"--fs-grid-toolbar-filter-action-bg:{action};" +
            $"--fs-grid-toolbar-filter-action-color:{(column.ToolbarColored ? text : "#fff")};" +
            $"color:{text};";
    }

    /// <summary>
    /// Looks up a color by key, ignoring case. Returns null when the map is null or no key matches,
    /// so callers fall through to defaults.
    /// </summary>
    internal static string? ColorFor<T>(
        IReadOnlyDictionary<string, string>? colors, string key) =>
        colors?.FirstOrDefault(pair =>
            pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
}
