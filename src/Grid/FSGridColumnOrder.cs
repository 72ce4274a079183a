/*
 * Merges a saved column order with the current columns, comparing names case-insensitively.
 */
namespace MIVEMEX.Core.Grid;

public static class FSGridColumnOrder
{
  public static IReadOnlyList<string> Resolve(IEnumerable<string> current, IEnumerable<string>? saved)
  {
    var currentNames = current.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    var currentSet = new HashSet<string>(currentNames, StringComparer.OrdinalIgnoreCase);
    // Saved names no longer present are dropped and new columns are appended, so saved [B,X] with
    // current [A,B] gives [B,A].
    return saved?.Where(currentSet.Contains).Concat(currentNames).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? currentNames;
  }
}
