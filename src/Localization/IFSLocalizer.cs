/*
 * Contract for localized text by key, with a fallback, and its culture.
 */
using System.Globalization;

namespace MIVEMEX.Core.Localization;

public interface IFSLocalizer
{
    string this[string key] { get; }
    string Get(string key, string fallback);
    CultureInfo Culture { get; }
}
