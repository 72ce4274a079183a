/*
 * Grants every file-manager action to any user, with or without an entry.
 */
using System.Security.Claims;

namespace MIVEMEX.Core.Files;

public sealed class FSAllowFileManagerAuthorizer : IFSFileManagerAuthorizer
{
    public bool Authorize(ClaimsPrincipal user, FSFileManagerAction action, FSFileSystemEntry? entry = null) => true;
}
