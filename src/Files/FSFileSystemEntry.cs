namespace MIVEMEX.Core.Files;

/// <summary>File or directory entry.</summary>
public sealed record FSFileSystemEntry(string Id, string Name, bool IsDirectory, string Directory, long Length, DateTimeOffset LastModified, string? ContentType = null);
