/*
 * Decides whether a user meets an FSAuthorizationRequest by applying its checks in order and
 * stopping at the first failure. The order is authentication when anonymous users are denied, then
 * the named policy through IAuthorizationService, then roles, then permission claims. An unset
 * policy and empty role or permission lists impose nothing.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
namespace MIVEMEX.Core.Authentication;
public sealed class FSAuthorizationEvaluator : IFSAuthorizationEvaluator
{
    private readonly IAuthorizationService _authorization;
    public FSAuthorizationEvaluator(IAuthorizationService authorization)
    {
        _authorization = authorization;
    }
    public async Task<bool> AuthorizeAsync(
        ClaimsPrincipal user, FSAuthorizationRequest request, object? resource = null)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(request);
        if (request.DenyAnonymous && user.Identity?.IsAuthenticated != true)
            return false;
        if (!string.IsNullOrWhiteSpace(request.Policy))
        {
            AuthorizationResult result = await _authorization.AuthorizeAsync(user, resource, request.Policy);
            if (!result.Succeeded)
                return false;
        }
        // Match roles only through the role claim type associated with each identity.
        HashSet<string> roleClaimTypes = user.Identities
            .Select(identity => identity.RoleClaimType)
            .ToHashSet(StringComparer.Ordinal);
        // Role names compare ignoring case, so a claim of "admin" satisfies a required "Admin".
        HashSet<string> roles = user.Claims
            .Where(claim => roleClaimTypes.Contains(claim.Type))
            .Select(claim => claim.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!Match(request.Roles, roles.Contains, request.RequireAllRoles))
            return false;
        // Permissions come only from claims of type "permission", compared ignoring case.
        HashSet<string> permissions = user.FindAll("permission")
            .Select(claim => claim.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!Match(request.Permissions, permissions.Contains, request.RequireAllPermissions))
            return false;
        return true;
    }
    /// <summary>
    /// Null or empty lists pass; otherwise requireAll chooses All over Any: for ["Admin","Editor"]
    /// and a user holding only Admin, Any passes and All fails.
    /// </summary>
    private static bool Match(IReadOnlyList<string>? values, Func<string, bool> predicate, bool requireAll)
    {
        if (values is null || values.Count == 0)
            return true;
        return requireAll
            ? values.All(predicate)
            : values.Any(predicate);
    }
}
