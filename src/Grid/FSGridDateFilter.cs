/*
 * Converts filter bounds between DateTimeOffset values and invariant strings without an offset,
 * with whole-day strings for Date filters and local times for other kinds.
 */
namespace MIVEMEX.Core.Grid;

public static class FSGridDateFilter
{
    public static string Format(DateTimeOffset? value, FSGridFilterKind kind)
    {
        if (value is null) return "";
        // Zero ticks modulo a minute means no seconds or fractions, so 10:30:00 prints as T10:30
        // and 10:30:15.5 as T10:30:15.5.
        return kind == FSGridFilterKind.Date
            ? value.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : value.Value.ToString(value.Value.Ticks % TimeSpan.TicksPerMinute == 0 ? "yyyy-MM-dd'T'HH:mm" : "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static DateTimeOffset? Parse(string? value, FSGridFilterKind kind, bool end)
    {
        var formats = kind == FSGridFilterKind.Date ? new[] { "yyyy-MM-dd" } : new[] { "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF" };
        if (!DateTimeOffset.TryParseExact(value, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed)) return null;
        // An end bound on a Date filter is moved to the day's last tick, 23:59:59.9999999, so the
        // whole day is included.
        return end && kind == FSGridFilterKind.Date ? parsed.AddTicks(TimeSpan.TicksPerDay - 1) : parsed;
    }
}
