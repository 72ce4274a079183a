/*
 * Turns a series of decimal values into SVG drawing data. Points maps the values onto a
 * width-by-height box for a line chart, Polyline joins those points into one space-separated
 * string, and PiePaths builds one slice path per value around a fixed centre at 200,200. Every
 * coordinate goes through Number, so the output always uses a dot as the decimal separator.
 */
using System.Globalization;

namespace MIVEMEX.Core.Charts;

public static class FSChartGeometry
{
    public static IReadOnlyList<(double X, double Y)> Points(IReadOnlyList<decimal> values, double width = 800, double height = 300)
    {
        if (values.Count == 0) return Array.Empty<(double X, double Y)>();
        // Zero is always kept inside the span, so an all-positive series is drawn up from the
        // bottom edge. For values 2 and 4 with the default size, min is 0 and range is 4, giving
        // the points (0,150) and (800,0).
        var min = Math.Min(0, values.Min());
        var max = Math.Max(0, values.Max());
        // Range is floored at 1 so a series of equal values never divides by zero.
        var range = Math.Max(1m, max - min);
        return values.Select((value, index) => (
            values.Count == 1 ? width / 2d : index * width / (values.Count - 1),
            height - (double)((value - min) / range) * height)).ToArray();
    }

    public static string Polyline(IReadOnlyList<decimal> values)
        => string.Join(' ', Points(values).Select(point => Number(point.X) + "," + Number(point.Y)));

    public static IReadOnlyList<string> PiePaths(IReadOnlyList<decimal> values, double radius = 150)
    {
        var positive = values.Select(value => Math.Max(0m, value)).ToArray();
        var total = positive.Sum();
        if (total <= 0) return Array.Empty<string>();
        var paths = new List<string>();
        // Minus 90 degrees points straight up because SVG y grows downward, so the first slice
        // starts at the top and slices run clockwise.
        var start = -90d;
        foreach (var value in positive)
        {
            var sweep = (double)(value / total) * 360d;
            // A slice that fills the whole pie is drawn as two half arcs, because an SVG arc whose
            // end equals its start draws nothing.
            if (sweep >= 359.999)
            {
                paths.Add($"M 200 {Number(200 - radius)} A {Number(radius)} {Number(radius)} 0 1 1 200 {Number(200 + radius)} A {Number(radius)} {Number(radius)} 0 1 1 200 {Number(200 - radius)} Z");
                start += sweep;
                continue;
            }
            var end = start + sweep;
            var p1 = Polar(radius, start);
            var p2 = Polar(radius, end);
            // The large-arc flag is set for slices wider than 180 degrees so the arc takes the
            // long way round.
            paths.Add($"M 200 200 L {Number(p1.X)} {Number(p1.Y)} A {Number(radius)} {Number(radius)} 0 {(sweep > 180 ? 1 : 0)} 1 {Number(p2.X)} {Number(p2.Y)} Z");
            start = end;
        }
        return paths;
    }

    private static (double X, double Y) Polar(double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return (200 + radius * Math.Cos(radians), 200 + radius * Math.Sin(radians));
    }

    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
