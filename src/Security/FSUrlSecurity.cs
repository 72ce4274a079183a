/*
 * Reduces a path to a relative or base-prefixed URL, returning null for blank input, CR, LF or NUL
 * characters, protocol-relative or absolute URLs, or no usable segments.
 */
namespace MIVEMEX.Core.Security;

public static class FSUrlSecurity
{
    public static string? ResolveLocalUrl(string? value, string? basePath = null)
    {
        if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            return null;

        var path = value.Replace('\\', '/');
        // Backslashes become slashes first, so "\\host" is caught as protocol-relative.
        if (path.StartsWith("//", StringComparison.Ordinal) || (!path.StartsWith('/') && Uri.TryCreate(path, UriKind.Absolute, out _))) return null;

        // The query and fragment stay as written; existing escapes are decoded first so they are not encoded twice.
        var suffix = value.IndexOfAny(new[] { '?', '#' }) is var end and >= 0 ? value[end..] : string.Empty;
        // Dot segments are dropped, not resolved: with basePath "/app/", "/a/../b%20c?x=1" gives
        // "/app/a/b%20c?x=1", and without a basePath the result has no leading slash.
        var segments = path[..(path.Length - suffix.Length)].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString)
            .Where(segment => segment is not "." and not "..").Select(Uri.EscapeDataString).ToArray();
        return segments.Length == 0 ? null : (string.IsNullOrWhiteSpace(basePath) ? string.Empty : basePath.TrimEnd('/') + "/")
            + string.Join('/', segments) + suffix;
    }
}
