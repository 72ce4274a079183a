/*
 * Sanitizes HTML fragments with a single left-to-right scan. Text between tags is copied, comments
 * are removed, and the whole body of certain elements is skipped through SuppressedContentEnd.
 * Every other tag is rebuilt by RebuildTag, which emits only allow-listed tag names and
 * attributes, with encoded values. RebuildTag uses IsSafeUrl to check href and src and CleanStyle
 * to reduce style values. ResolveAsyncUrl is a separate entry point that validates a URL and
 * delegates local paths to FSUrlSecurity.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MIVEMEX.Core.Security;

/// <summary>
/// A deliberately small fragment sanitizer for content intentionally rendered
/// as HTML. It is allowlist based and HTML-encodes every retained value. Style
/// attributes keep only allow-listed declarations whose values pass the CSS checks.
/// </summary>
public static partial class FSHtmlSecurity
{
    /// <summary>
    /// A tag not listed here is dropped, but the text around it remains, unless
    /// SuppressedContentEnd removes it.
    /// </summary>
    private static readonly HashSet<string> AllowedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p","div","span","br","b","i","u","s","strike","strong","em","ul","ol","li",
        "table","thead","tbody","tfoot","tr","td","th","caption","colgroup","col",
        "blockquote","h1","h2","h3","h4","h5","h6","a","img","hr","pre","code","sub","sup",
        "font","dl","dt","dd"
    };

    /// <summary>
    /// Used only by CleanStyle. Shorthands such as "border" and "margin" are present, but
    /// "background" is not.
    /// </summary>
    private static readonly HashSet<string> AllowedStyleProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "background-color","border","border-color","border-radius","border-style","border-width",
        "color","font-size","font-style","font-weight","height","line-height","list-style-type",
        "margin","margin-bottom","margin-left","margin-right","margin-top","max-height",
        "max-width","min-height","min-width","padding","padding-bottom","padding-left",
        "padding-right","padding-top","text-align","text-decoration","vertical-align",
        "white-space","width"
    };

    public static string SanitizeHtml(string? html, bool allowImageData = true)
    {
        string input = html ?? string.Empty; StringBuilder output = new(input.Length);
        int index = 0;
        while (index < input.Length)
        {
            int open = input.IndexOf('<', index);
            if (open < 0) { output.Append(input.AsSpan(index)); break; }
            // Text outside tags is appended exactly as written.
            output.Append(input.AsSpan(index, open - index));
            if (input.AsSpan(open).StartsWith("<!--".AsSpan()))
            {
                // Drop the complete comment.
                int end = input.IndexOf("-->", open + 4, StringComparison.Ordinal);
                // An unterminated comment removes everything to the end of the input. For example,
                // "a<!--x-->b" gives "ab".
                index = end < 0 ? input.Length : end + 3;
                continue;
            }

            // The first '>' ends the token even inside quotes. For `<a title="x>y">` the token is
            // `a title="x`, which RebuildTag drops, and `y">` is then copied as text.
            int close = input.IndexOf('>', open + 1);
            if (close < 0)
            {
                // Encode an unterminated tag entirely, never forwarding a partial
                // token (such as an unterminated event handler) to the parser.
                output.Append(input[open..].Replace("<", "&lt;", StringComparison.Ordinal));
                break;
            }

            string token = input[(open + 1)..close];
            // Returns -1 for ordinary tags; otherwise it returns the index just past the element's
            // closing tag.
            int contentEnd = SuppressedContentEnd(input, token, close + 1);
            if (contentEnd >= 0)
            {
                // Drop raw/text-bearing bodies such as <style>, <script>, textarea
                // and title in their entirety rather than merely dropping the tag.
                index = contentEnd;
            }
            else
            {
                // An empty rebuild drops only the tag itself, not its content.
                output.Append(RebuildTag(token, allowImageData));
                index = close + 1;
            }
        }
        // Trims leading and trailing whitespace from the whole result.
        return output.ToString().Trim();
    }

    /// <summary>
    /// A token that starts with '/' has an empty name here and returns -1, so a stray
    /// "&lt;/script&gt;" goes to RebuildTag and is dropped there.
    /// </summary>
    private static int SuppressedContentEnd(string input, string token, int offset)
    {
        int nameEnd = 0;
        while (nameEnd < token.Length && IsAsciiName(token[nameEnd])) { nameEnd++; }
        string name = token[..nameEnd].ToLowerInvariant();
        if (nameEnd == 0 || (nameEnd < token.Length && !char.IsWhiteSpace(token[nameEnd])
                                                     && token[nameEnd] != '/')) { return -1; }
        // The space padding forces whole-name matches, so "scripts" is not suppressed.
        if (!" script style iframe object form button textarea select option svg math template xmp plaintext title noscript noembed "
                .Contains(" " + name + " ", StringComparison.Ordinal)) { return -1; }

        // Skip to the matching complete close tag, or to the end of the input.
        string closeToken = "</" + name;
        // Matching is case-insensitive. In "<script>a</scriptx>b</script>c", "</scriptx" is
        // skipped and output resumes at "c".
        while ((offset = input.IndexOf(closeToken, offset, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            int next = offset + closeToken.Length;
            if (next >= input.Length
                || input[next] == '>' || input[next] == '/' || char.IsWhiteSpace(input[next]))
            {
                int end = input.IndexOf('>', next);
                return end < 0 ? input.Length : end + 1;
            }
            offset = next;
        }
        // Without a closing tag, the rest of the input is dropped.
        return input.Length;
    }

    /// <summary>
    /// Returns an empty string to drop the whole tag. Any malformed attribute, bad name character
    /// or stray trailing text discards the entire tag.
    /// </summary>
    private static string RebuildTag(string token, bool allowImageData)
    {
        int index = 0;
        bool close = token.StartsWith('/');
        if (close) { index++; }
        int nameStart = index;
        while (index < token.Length && IsAsciiName(token[index])) { index++; }
        string name = token[nameStart..index].ToLowerInvariant();
        if (!AllowedTags.Contains(name)) { return string.Empty; }
        if (close)
        {
            // "/p " survives as "</p>", but "/p x" is dropped.
            return token[index..].Trim().Length == 0 ? "</" + name + ">" : string.Empty;
        }
        // Self-closing "br/" passes this check, and its '/' is skipped later, giving "<br>".
        if (index < token.Length && !char.IsWhiteSpace(token[index]) && token[index] != '/')
        {
            return string.Empty;
        }

        StringBuilder result = new("<" + name);
        // The first occurrence of an attribute wins. Later copies are skipped even when the first
        // one was rejected.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        while (index < token.Length)
        {
            while (index < token.Length && (char.IsWhiteSpace(token[index]) || token[index] == '/')) { index++; }
            if (index == token.Length) { break; }

            int attrStart = index;
            // Attribute names allow ASCII letters, digits and '-'. A character such as '_' or ':'
            // drops the whole tag.
            while (index < token.Length && (IsAsciiName(token[index]) || token[index] == '-')) { index++; }
            if (index == attrStart) { return string.Empty; }
            string attrName = token[attrStart..index].ToLowerInvariant();
            while (index < token.Length && char.IsWhiteSpace(token[index])) { index++; }
            string attrValue = string.Empty;
            if (index < token.Length && token[index] == '=')
            {
                index++;
                while (index < token.Length && char.IsWhiteSpace(token[index])) { index++; }
                if (index == token.Length) { return string.Empty; }
                if (token[index] is '"' or '\'')
                {
                    char quote = token[index++]; int valueStart = index;
                    while (index < token.Length && token[index] != quote) { index++; }
                    if (index == token.Length) { return string.Empty; }
                    attrValue = token[valueStart..index++];
                    // A closing quote must be followed by whitespace, '/' or the end of the token,
                    // so `title="a"b` drops the tag.
                    if (index < token.Length && !char.IsWhiteSpace(token[index]) && token[index] != '/')
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    int valueStart = index;
                    while (index < token.Length && !char.IsWhiteSpace(token[index])) { index++; }
                    attrValue = token[valueStart..index];
                    // An unquoted value runs to the next whitespace and must not contain these
                    // characters.
                    if (attrValue.IndexOfAny(['<', '"', '\'', '=', '`']) >= 0) { return string.Empty; }
                }
            }
            if (!seen.Add(attrName)) { continue; }

            // Entities are decoded once here, before validation, and the value is encoded again at
            // output.
            attrValue = WebUtility.HtmlDecode(attrValue);
            bool ok;
            if (attrName == "style") { attrValue = CleanStyle(attrValue); ok = true; }
            else if ((name == "a" && attrName == "href") || (name == "img" && attrName == "src"))
            {
                ok = IsSafeUrl(attrValue, attrName, allowImageData);
            }
            else if (attrName == "target" && name == "a") { ok = attrValue is "_blank" or "_self"; }
            else if (attrName is "colspan" or "rowspan" or "width" or "height" or "size")
            {
                // Only 1 to 5 ASCII digits are accepted, so "100%" is rejected, and this rule
                // applies on any tag.
                ok = attrValue.Length is > 0 and <= 5 && attrValue.All(char.IsAsciiDigit);
            }
            else if (attrName == "align") { ok = attrValue is "left" or "right" or "center" or "justify"; }
            else if (attrName == "color" && name == "font") { attrValue = FSCssSecurity.Color(attrValue, string.Empty); ok = true; }
            else { ok = attrName is "title" or "alt" or "lang" or "dir"; }
            // Attributes without a value, and style values that CleanStyle reduces to nothing, are
            // omitted.
            if (!ok || attrValue.Length == 0) { continue; }

            result.Append(' ').Append(attrName).Append("=\"")
                .Append(WebUtility.HtmlEncode(attrValue)).Append('"');
            if (name == "a" && attrName == "target" && attrValue == "_blank")
            {
                // Any rel from the input was already rejected by the fallback name check, so this
                // is the only rel emitted.
                result.Append(" rel=\"noopener noreferrer\"");
            }
        }
        return result.Append('>').ToString();
    }

    private static bool IsAsciiName(char value) =>
        value is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';

    /// <summary>
    /// An empty value returns true. When called from RebuildTag, the value has already been decoded
    /// once and is decoded again here.
    /// </summary>
    public static bool IsSafeUrl(string? value, string attributeName,
        bool allowImageData = true)
    {
        string decoded = WebUtility.HtmlDecode(value ?? string.Empty).Trim();
        if (decoded.Length == 0) { return true; }
        // Removing controls and whitespace makes "java script:x" evaluate as "javascript:x".
        string compact = new(decoded.Where(character =>
            !char.IsControl(character) && !char.IsWhiteSpace(character)).ToArray());
        // Replacing '\' with '/' first means both "//host" and "/\host" are refused.
        if (compact.Replace('\\', '/').StartsWith("//", StringComparison.Ordinal)
            || compact.StartsWith('\\')) { return false; }

        string attr = (attributeName ?? "").Trim().ToLowerInvariant();
        // Data URLs are considered only for src. For href, a data URL fails either the scheme
        // check or the colon rule.
        if (attr == "src" && ImageDataUrl().IsMatch(compact))
        {
            return allowImageData;
        }
        // A leading '/' bypasses absolute parsing, so a rooted path is judged by the colon rule
        // instead.
        if (!compact.StartsWith('/') && Uri.TryCreate(compact, UriKind.Absolute, out Uri? uri))
        {
            return uri.Scheme is "http" or "https" ||
                   (attr == "href" && uri.Scheme is "mailto" or "tel");
        }
        // Any colon in a non-absolute value is refused. For example, "/a:b" returns false.
        return !compact.Contains(':');
    }

    /// <summary>
    /// The whole string must match: one listed raster type, base64 characters, then optional '='
    /// padding. IgnoreCase also accepts "DATA:IMAGE/PNG".
    /// </summary>
    [GeneratedRegex(
        "^data:image/(?:png|gif|jpe?g|webp|bmp);base64,[a-z0-9+/]+=*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ImageDataUrl();

    /// <summary>
    /// Whitespace is allowed before the parentheses, and any brace also matches.
    /// </summary>
    [GeneratedRegex(
        "(?:url\\s*\\(|expression\\s*\\(|@import|-moz-binding|behavior\\s*:|[{}])",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UnsafeCssValue();

    /// <summary>
    /// For example, "Color: red; position:fixed; width: 10px" becomes "color:red;width:10px".
    /// </summary>
    public static string CleanStyle(string? value)
    {
        List<string> parts = new();
        foreach (string declaration in WebUtility.HtmlDecode(value ?? string.Empty).Split(';'))
        {
            int colon = declaration.IndexOf(':'); if (colon <= 0) { continue; }
            string property = declaration[..colon].Trim().ToLowerInvariant();
            string styleValue = declaration[(colon + 1)..].Trim();
            if (!AllowedStyleProperties.Contains(property) || styleValue.Length == 0) { continue; }
            // Slashes are refused, so a value such as "12px/1.5" is dropped along with backslash
            // escapes.
            if (styleValue.Any(char.IsControl) || styleValue.IndexOfAny(['\\','/','@','<','>']) >= 0
                || UnsafeCssValue().IsMatch(styleValue)) { continue; }
            parts.Add(property + ":" + styleValue);
        }

        // An empty result makes RebuildTag omit the style attribute.
        return string.Join(';', parts);
    }

    /// <summary>
    /// Resolves a URL to an absolute URI: external http(s) URIs only when allowed,
    /// otherwise a local URL resolved against the supplied application base path.
    /// </summary>
    public static string? ResolveAsyncUrl(string? value,
        bool allowExternal = false, string? basePath = null)
    {
        string local = (value ?? "").Trim();
        // Blank input, input containing CR, LF or NUL, and input that starts with "//" or "\" all
        // return null.
        if (local.Length == 0 || local.IndexOfAny(['\r', '\n', '\0']) >= 0
            || local.StartsWith("//", StringComparison.Ordinal)
            || local.StartsWith(@"\", StringComparison.Ordinal)) { return null; }
        if (!local.StartsWith('/') && Uri.TryCreate(local, UriKind.Absolute, out Uri? absolute))
        {
            // An absolute URI is returned only when allowExternal is set and the scheme is http or
            // https; otherwise null.
            return allowExternal && absolute.Scheme is "http" or "https"
                ? absolute.AbsoluteUri : null;
        }
        // Resolution of the local path is left to FSUrlSecurity, which receives basePath as given,
        // including null.
        return FSUrlSecurity.ResolveLocalUrl(local, basePath);
    }
}
