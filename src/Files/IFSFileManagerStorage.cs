/*
 * Extends file storage with directory browsing and entry management. Its default
 * SaveInDirectoryAsync chains SaveAsync and MoveAsync, so implementations get directory uploads
 * from those two members.
 */
namespace MIVEMEX.Core.Files;

/// <summary>Optional storage capability that exposes a hierarchical file-manager view.</summary>
public interface IFSFileManagerStorage : IFSFileStorage
{
    Task<IReadOnlyList<FSFileSystemEntry>> BrowseAsync(string? directory = null, string? search = null, CancellationToken cancellationToken = default);
    Task CreateDirectoryAsync(string name, string? parentDirectory = null, CancellationToken cancellationToken = default);
    Task<bool> RenameAsync(string id, string newName, CancellationToken cancellationToken = default);
    Task<bool> MoveAsync(string id, string directory, CancellationToken cancellationToken = default);
    Task<bool> DeleteEntryAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves an upload and moves it into a directory through the same storage contract.
    /// </summary>
    async Task<FSStoredFile> SaveInDirectoryAsync(
        string fileName,
        string contentType,
        Stream content,
        string directory,
        CancellationToken cancellationToken = default)
    {
        // The returned Id is what MoveAsync receives, so the move targets exactly the file just
        // stored.
        var stored = await SaveAsync(fileName, contentType, content, cancellationToken);
        // A null or empty directory keeps the file where SaveAsync put it. A refused move throws,
        // and nothing here removes the file already saved.
        if (!string.IsNullOrEmpty(directory) && !await MoveAsync(stored.Id, directory, cancellationToken))
        {
            throw new IOException("Saved file could not be moved.");
        }

        return stored;
    }
}
