/*
 * Lists the six file-manager operations that an authorizer is asked to permit.
 */
namespace MIVEMEX.Core.Files;

public enum FSFileManagerAction
{
    Browse,
    Download,
    Upload,
    CreateDirectory,
    Rename,
    Delete
}
