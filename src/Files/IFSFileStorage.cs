/*
 * Contract for a file store: save a stream with its name and content type, list the stored files,
 * open one by id, and delete by id.
 */
namespace MIVEMEX.Core.Files;

public interface IFSFileStorage
{
    Task<FSStoredFile> SaveAsync(string fileName, string contentType, Stream content, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FSStoredFile>> ListAsync(CancellationToken cancellationToken = default);
    Task<Stream?> OpenReadAsync(string id, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);
}
