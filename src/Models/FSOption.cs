namespace MIVEMEX.Core.Models;

/// <summary>
/// Immutable item rendered by the reusable selection components.
/// The value is intentionally text so callers may persist identifiers, tags or any other scalar token.
/// </summary>
public sealed record FSOption(
    string Value,
    string Text,
    bool Disabled = false,
    string? Group = null,
    string? Color = null);
