namespace MIVEMEX.Core.Files;

/// <summary>Raised when no-overwrite creation finds an existing sibling.</summary>
public sealed class FSFileManagerNameConflictException():IOException("An item with this name already exists.");
/// <summary>Cross-platform relative upload path validation.</summary>
public static class FSFileManagerUploadPath
{
    /// <summary>Validates and normalizes a client-supplied relative upload directory.</summary>
    public static string Validate(string? relativePath,string fileName)
    {
        // A null path falls back to the file name. Backslashes become slashes so Windows-style
        // paths split the same way.
        var normalized=(relativePath ?? fileName).Replace('\\','/');
        var parts=normalized.Split('/');
        // The final segment must equal the bare file name, e.g. "a/b/x.txt" for "x.txt".
        if(normalized.Length>1024||parts.Length>32||parts.Any(part=>
            string.IsNullOrWhiteSpace(part)||part is "."or".."||part.EndsWith('.')||part.EndsWith(' ')||
            part.Any(c=>char.IsControl(c)||"<>:\"|?*".Contains(c)))||
            parts[^1]!=fileName||Path.GetFileName(fileName)!=fileName)throw new InvalidDataException("Invalid relative upload path.");
        return string.Join('/',parts);
    }
}
