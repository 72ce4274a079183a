/*
 * Declares an async yes-or-no authorization check of a user, optionally against one resource.
 */
using System.Security.Claims;

namespace MIVEMEX.Core.Authentication;

public interface IFSAuthorizationEvaluator
{
    Task<bool> AuthorizeAsync(ClaimsPrincipal user, FSAuthorizationRequest request, object? resource = null);
}
