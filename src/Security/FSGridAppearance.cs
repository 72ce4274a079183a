/*
 * Filters a semicolon-separated style string down to a fixed set of grid-column CSS properties.
 * Colors and lengths are checked through FSCssSecurity, and the other properties are matched
 * against small keyword sets. Each surviving declaration is returned lowercased as
 * "property:value;".
 */
namespace MIVEMEX.Core.Security;

/// <summary>
/// Reduces a column style string to allow-listed CSS declarations with
/// validated values.
/// </summary>
public static class FSGridAppearance
{
    public static string SafeDeclarations(string? style)
    {
        // Null, blank or over-2048-character input yields an empty string.
        if (string.IsNullOrWhiteSpace(style) || style.Length > 2048) { return ""; }
        List<string> declarations = new();
        foreach (string part in style.Split(
            ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int separator = part.IndexOf(':');
            // A part with no colon, or one that starts with a colon (an empty property name), is
            // skipped.
            if (separator < 1) { continue; }
            string property = part[..separator].Trim().ToLowerInvariant();
            string value = part[(separator + 1)..].Trim().ToLowerInvariant();
            // Lowercasing comes first, so "FONT-WEIGHT: Bold ; cursor:pointer" yields
            // "font-weight:bold;".
            if ((property is "color"
                     or "background-color" && FSCssSecurity.Color(value, "") != "")
                || (property is "font-size"
                     or "margin-left"
                     or "margin-right"
                     or "padding-left"
                     or "padding-right"
                     && FSCssSecurity.Length(value, "") != "")
                || property is "font-weight"
                     && value is "normal" or "bold" or "400" or "500" or "600" or "700"
                || property is "font-style" && value is "normal" or "italic"
                || property is "text-decoration"
                     && value is "none" or "underline" or "line-through"
                || property is "vertical-align"
                     && value is "baseline" or "middle" or "top" or "bottom")
            {
                declarations.Add(property + ":" + value + ";");
            }
        }

        // Duplicates are kept in their input order.
        return string.Concat(declarations);
    }
}
