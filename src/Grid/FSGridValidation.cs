using System.Globalization;

namespace MIVEMEX.Core.Grid;

/// <summary>The column's own rules for an edited value: required, maximum length and the tag count.</summary>
public static class FSGridValidation
{
    public static bool IsValid<TItem>(FSGridColumn<TItem> column, TItem item)
    {
        if (column.FieldType == FSGridFieldType.Label || column.ReadOnly) return true;
        var value = column.Value(item);
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        var plain = column.FieldType == FSGridFieldType.Html ? FSGridExportText.Clean(text) : text;
        if (column.Required && string.IsNullOrWhiteSpace(plain)) return false;
        if (column.MaxLength > 0 && value is string && plain!.Length > column.MaxLength) return false;
        return column.FieldType != FSGridFieldType.Tags || column.TagValues(text).Count <= column.MaxTags;
    }
}
