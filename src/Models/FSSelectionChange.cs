using System.Collections.Generic;

namespace MIVEMEX.Core.Models;

/// <summary>
/// Event arguments for component-specific selection callbacks.
/// </summary>
public sealed record FSSelectionChange(
    string? ChangedValue,
    IReadOnlyList<string> Values,
    IReadOnlyList<string> Texts);
