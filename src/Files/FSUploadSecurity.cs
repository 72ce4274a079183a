/*
 * Guards uploaded files on disk. It picks preview content types by extension and resolves a bare
 * file name to a path that stays inside a root and passes through no links. It also builds random
 * file identifiers with normalized extensions.
 */
using System.IO;
using System.Security.Cryptography;

namespace MIVEMEX.Core.Files;

public static class FSUploadSecurity
{
    /// <summary>
    /// Matches the extension case-insensitively; anything unlisted, including the Office formats,
    /// is served as application/octet-stream.
    /// </summary>
    public static string PreviewContentType(string id) => Path.GetExtension(id).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".txt" or ".csv" => "text/plain",
        _ => "application/octet-stream"
    };

    public static string ResolveConfinedPath(string rootPath, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // Only a single plain name is accepted. Windows drops trailing dots and spaces, so
        // "a.txt." could reach "a.txt", and any separator or directory part is refused.
        if (fileName.EndsWith('.')
            || char.IsWhiteSpace(fileName[^1])
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || fileName.Contains('\\')
            || fileName.Contains('/')
            || !string.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal))
            throw new ArgumentException("Invalid file name.", nameof(fileName));

        // The root always ends in exactly one separator, so a root of "/data/up" cannot admit
        // "/data/upload/x" through the prefix test below.
        var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, fileName));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("File path escaped its configured root.");
        EnsureNoReparsePoints(full);
        // An existing target must show up under this same name in a listing of the root, ignoring
        // case only on Windows, so a name that merely resolves to an entry is refused.
        if ((File.Exists(full) || Directory.Exists(full)) && !Directory.EnumerateFileSystemEntries(root, fileName, SearchOption.TopDirectoryOnly)
            .Any(entry => string.Equals(Path.GetFileName(entry), fileName, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
            throw new ArgumentException("Non-canonical file identifier.", nameof(fileName));
        return full;
    }

    private static void EnsureNoReparsePoints(string path)
    {
        // Walks from the target up to the filesystem root, where GetDirectoryName returns null;
        // missing parts are skipped, so a file not yet created still passes.
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new UnauthorizedAccessException("Links are not allowed in the storage path.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
    }

    public static string CreateOpaqueFileId(string extension)
    {
        // Sixteen random bytes give 32 lowercase hex characters, followed by the extension, e.g.
        // ".pdf" for " PDF".
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + NormalizeExtension(extension);
    }

    public static string NormalizeExtension(string extension)
    {
        var value = (extension ?? string.Empty).Trim().ToLowerInvariant();
        if (value.Length == 0 || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.Contains('/') || value.Contains('\\'))
            throw new ArgumentException("Invalid extension.", nameof(extension));
        return value.StartsWith('.') ? value : "." + value;
    }
}
