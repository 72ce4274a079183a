namespace MIVEMEX.Core.Authentication;

/// <summary>
/// Result produced by an external login callback.
/// </summary>
public sealed record FSLoginSocialResult(bool Success, string Provider, int UserId = 0, string? Email = null,
    string? Name = null, string? ErrorMessage = null)
{
    /// <summary>
    /// Set through an object initializer, since it is not a constructor parameter; it still counts
    /// in record equality.
    /// </summary>
    public string? SubjectId { get; init; }
}
