/*
 * Grid rows are either group headers carrying a group name, count and level, or data rows carrying
 * one item.
 */
namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem> : FSComponentBase, IDisposable
{
    private sealed partial record GridRow(bool IsHeader, string Group, int Count, int Level, TItem Item)
    {
        /// <summary>
        /// Header rows leave Item at its default value, so check IsHeader before reading Item.
        /// </summary>
        public static GridRow Header(string group, int count, int level)
            => new(true, group, count, level, default!);
        /// <summary>
        /// Data rows set Group to null and Count and Level to zero.
        /// </summary>
        public static GridRow Data(TItem item)
            => new(false, null!, 0, 0, item);
    }
}
