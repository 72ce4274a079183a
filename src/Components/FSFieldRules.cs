/*
 * Validates field input: text against an optional length limit and an optional regex, and
 * selections against the enabled options.
 */
using System.Text.RegularExpressions;
using MIVEMEX.Core.Models;

namespace MIVEMEX.Core.Components;

internal static class FSFieldRules
{
    public static bool Text(string? value, int? maxLength = null, string? pattern = null)
    {
        // Empty or null text always passes.
        if (string.IsNullOrEmpty(value)) return true;
        // A maxLength of zero or less means no limit.
        if (maxLength is > 0 && value.Length > maxLength.Value) return false;
        if (string.IsNullOrWhiteSpace(pattern)) return true;

        try
        {
            // The pattern is anchored to the whole value and limited to 100 ms; an invalid pattern
            // or a timeout fails validation.
            return Regex.IsMatch(value, "\\A(?:" + pattern + ")\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    public static bool Selection(IEnumerable<string> selected, IReadOnlyList<FSOption> options)
        => selected.All(value => options.Any(option => !option.Disabled && string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase)));
}
