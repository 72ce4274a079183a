/*
 * Searches selectable options for a term, returning at most Limit options, with an optional
 * context string.
 */
using MIVEMEX.Core.Models;

namespace MIVEMEX.Core.Selection;

public sealed record FSOptionRequest(string Term, int Limit, string? Context);

public interface IFSOptionProvider
{
    Task<IReadOnlyList<FSOption>> SearchAsync(FSOptionRequest request, CancellationToken cancellationToken = default);
}
