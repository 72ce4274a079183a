/*
 * Builds a map from each fixed date picker message name to its text for the given localizer's
 * culture, looking the name up under a "picker." key.
 */
namespace MIVEMEX.Core.Localization;

internal static class FSDatePickerLocalization
{
    private static readonly string[] Names =
    [
        "today",
        "clear",
        "close",
        "selectMonth",
        "previousMonth",
        "nextMonth",
        "selectYear",
        "previousYear",
        "nextYear",
        "selectDecade",
        "previousDecade",
        "nextDecade",
        "previousCentury",
        "nextCentury",
        "pickHour",
        "incrementHour",
        "decrementHour",
        "pickMinute",
        "incrementMinute",
        "decrementMinute",
        "pickSecond",
        "incrementSecond",
        "decrementSecond",
        "toggleMeridiem",
        "selectTime",
        "selectDate"
    ];

    public static IReadOnlyDictionary<string, string> Messages(IFSLocalizer localizer)
    {
        var defaults = new FSLocalizer { Culture = localizer.Culture };
        // Result keys are the bare names without the prefix, and each value falls back to the
        // fresh localizer's entry for the same key.
        return Names.ToDictionary(name => name, name => localizer.Get($"picker.{name}", defaults[$"picker.{name}"]));
    }
}
