/*
 * Describes one authorization check: an optional policy, roles and permissions, any-or-all
 * matching, and anonymous denial.
 */
namespace MIVEMEX.Core.Authentication;
public sealed record FSAuthorizationRequest(
    string? Policy = null,
    IReadOnlyList<string>? Roles = null,
    IReadOnlyList<string>? Permissions = null,
    bool RequireAllRoles = false,
    bool RequireAllPermissions = false,
    bool DenyAnonymous = true);
