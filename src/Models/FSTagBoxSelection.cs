using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVEMEX.Core.Models;

/// <summary>
/// Immutable value/tag pair returned by the Blazor tag box.
/// </summary>
public sealed record FSTagBoxSelection
{
    public string Value { get; }
    public IReadOnlyList<string> Tags { get; }

    public FSTagBoxSelection(string value, IEnumerable<string> tags)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(tags);
        Value = value;
        // The tags are copied once, so later changes to the caller's sequence never reach Tags.
        Tags = Array.AsReadOnly(tags.ToArray());
    }
}
