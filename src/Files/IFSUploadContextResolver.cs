/*
 * Resolves an upload context string to an FSUploadContext, which may be null.
 */
namespace MIVEMEX.Core.Files;

public interface IFSUploadContextResolver
{
    Task<FSUploadContext?> ResolveAsync(string context, CancellationToken cancellationToken = default);
}
