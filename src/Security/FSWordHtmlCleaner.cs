/*
 * Strips Word residue from HTML with a chain of regex replacements whose order matters. Removing
 * Office class names or styles can leave class or style empty for the next pattern, and spans left
 * bare are deleted last, so <span class="MsoNormal"></span> becomes <span class=""></span>, then
 * <span></span>, then nothing.
 */
using System.Text.RegularExpressions;

namespace MIVEMEX.Core.Security;

/// <summary>Removes Word artifacts from editor content while preserving common rich formatting.</summary>
public static partial class FSWordHtmlCleaner
{
    public static string Clean(string? html)
    {
        // Null or blank input returns an empty string, not null.
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        var value = Comments().Replace(html, string.Empty);
        value = OfficeTags().Replace(value, string.Empty);
        value = OfficeAttributes().Replace(value, string.Empty);
        value = EmptyAttributes().Replace(value, string.Empty);
        return EmptySpans().Replace(value, string.Empty).Trim();
    }

    [GeneratedRegex(@"<!--[\s\S]*?-->", RegexOptions.CultureInvariant)] private static partial Regex Comments();
    [GeneratedRegex(@"</?(?:o|w|v|m):[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex OfficeTags();

    /// <summary>
    /// This matches a whole lang attribute, each Mso-prefixed class name, or each mso- style
    /// declaration with its trailing semicolon.
    /// </summary>
    [GeneratedRegex(
        @"\slang=([""'])[^""']*\1|(?<=\sclass=[""'][^""']*)\s*\bMso\w*|(?<=\sstyle=[""'](?:[^""']*;)?)\s*mso-[\w-]+\s*:[^;""']*;?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OfficeAttributes();
    [GeneratedRegex(@"\s(?:class|style)=([""'])\s*\1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex EmptyAttributes();

    [GeneratedRegex(@"<span>\s*</span>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex EmptySpans();
}
