/*
 * Describes one stored file by id, name, byte length, modification time and optional content type.
 */
namespace MIVEMEX.Core.Files;

public sealed record FSStoredFile(string Id, string Name, long Length, DateTimeOffset LastModified, string? ContentType = null);
