/*
 * Pairs a file storage with the base path that uploads use.
 */
namespace MIVEMEX.Core.Files;

public sealed record FSUploadContext(IFSFileStorage Storage, string BasePath);
