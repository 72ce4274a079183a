namespace MIVEMEX.Core.Grid;

/// <summary>One table cell: a column alone, or consecutive columns sharing a VisualGroup (not while editing inline).</summary>
public sealed class FSGridVisualColumn<TItem>
{
    private FSGridVisualColumn(IReadOnlyList<FSGridColumn<TItem>> columns) => Columns = columns;

    public IReadOnlyList<FSGridColumn<TItem>> Columns { get; }
    public FSGridColumn<TItem> Primary => Columns[0];
    public string Title => Columns.Select(column => column.VisualGroupTitle).FirstOrDefault(title => title is not null) ?? Primary.Title;
    public bool Grouped => Columns.Count > 1;

    public static IReadOnlyList<FSGridVisualColumn<TItem>> Resolve(IReadOnlyList<FSGridColumn<TItem>> columns, bool inlineEditing)
    {
        var groups = new List<List<FSGridColumn<TItem>>>();
        foreach (var column in columns)
        {
            if (!inlineEditing && column.VisualGroup > 0 && groups.Count > 0 && groups[^1][^1].VisualGroup == column.VisualGroup) groups[^1].Add(column);
            else groups.Add([column]);
        }
        return groups.Select(group => new FSGridVisualColumn<TItem>(group)).ToArray();
    }
}
