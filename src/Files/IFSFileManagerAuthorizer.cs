/*
 * Declares a synchronous yes-or-no check of a user's file action, optionally on one entry.
 */
using System.Security.Claims;

namespace MIVEMEX.Core.Files;

public interface IFSFileManagerAuthorizer
{
    bool Authorize(ClaimsPrincipal user, FSFileManagerAction action, FSFileSystemEntry? entry = null);
}
