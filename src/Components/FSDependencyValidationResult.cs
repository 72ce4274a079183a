/*
 * Carries a validation outcome: an Ok flag plus a read-only list of missing names.
 */
namespace MIVEMEX.Core.Components;

public sealed record FSDependencyValidationResult(bool Ok, IReadOnlyList<string> Missing);
