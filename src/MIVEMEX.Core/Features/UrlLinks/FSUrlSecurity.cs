namespace MIVEMEX.Core.Security;

public static class FSUrlSecurity
{
    public static string? ResolveLocalUrl(string? value, string? basePath = null)
    {
        if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            return null;

        var path = value.Replace('\\', '/');
        if (path.StartsWith("//", StringComparison.Ordinal) || (!path.StartsWith('/') && Uri.TryCreate(path, UriKind.Absolute, out _))) return null;

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(segment => segment is not "." and not "..").Select(Uri.EscapeDataString).ToArray();
        return segments.Length == 0 ? null : (string.IsNullOrWhiteSpace(basePath) ? string.Empty : basePath.TrimEnd('/') + "/")
            + string.Join('/', segments);
    }
}
