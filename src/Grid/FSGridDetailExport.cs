/*
 * Flattens parent items and their detail rows into string rows for export. For each parent, the
 * details come either from the provider, queried once per parent in sequence, or from the local
 * detail rows grouped by their parentColumn value. Each detail yields one row of the parent's
 * formatted values followed by the detail's values. A parent without details still yields one row,
 * with empty detail cells. The result holds the flat rows with generated positional columns,
 * per-parent groups, and ParentColumnCount, which marks where the parent cells end in each row.
 */
using System.Globalization;

namespace MIVEMEX.Core.Grid;

public static class FSGridDetailExport
{
    public sealed record Data(
        IReadOnlyList<IReadOnlyList<string>> Rows,
        IReadOnlyList<FSGridColumn<IReadOnlyList<string>>> Columns)
    {
        public int ParentColumnCount { get; init; }

        public IReadOnlyList<Group> Groups { get; init; } =
            Array.Empty<Group>();
    }

    public sealed record Group(
        IReadOnlyList<string> Parent,
        IReadOnlyList<IReadOnlyList<string>> Details);

    public static async Task<Data> CollectAsync<TItem>(
        IEnumerable<TItem> parents,
        IReadOnlyList<FSGridColumn<TItem>> parentColumns,
        IReadOnlyList<FSGridColumn<FSGridDetailRow>> detailColumns,
        Func<TItem, string> keySelector,
        string parentColumn,
        IReadOnlyList<FSGridDetailRow> localDetails,
        IFSGridDetailProvider<TItem>? provider,
        IFormatProvider? culture = null,
        Localization.IFSLocalizer? localizer = null,
        int limit = 100000,
        CancellationToken cancellationToken = default)
    {
        var visibleParents = parentColumns.Where(column => column.Visible).ToArray();
        // Collects the UploadColunaTexto values of the visible detail columns.
        var labels = new HashSet<string>(
            detailColumns.Where(column => column.Visible && !string.IsNullOrWhiteSpace(column.UploadColunaTexto))
                .Select(column => column.UploadColunaTexto!)
                .Distinct(StringComparer.Ordinal),
            StringComparer.Ordinal);

        // A hidden detail column is still exported when its Name matches one of those values.
        bool Visible(FSGridColumn<FSGridDetailRow> column) =>
            column.Visible || labels.Contains(column.Name);

        var visibleDetails = detailColumns.Where(Visible).ToArray();
        var headers = visibleParents.Select(column => column.Title)
            .Concat(visibleDetails.Select(column => column.Title))
            .ToArray();
        // Generated columns read cells by position and are named export_0, export_1 and so on, in
        // the same order as the headers.
        var columns = headers.Select((header, index) => new FSGridColumn<IReadOnlyList<string>>
        {
            Name = "export_" + index,
            Title = header,
            Value = row => row[index]
        }).ToArray();

        var rows = new List<IReadOnlyList<string>>();
        var groups = new List<Group>();

        void Add(IReadOnlyList<string> row)
        {
            // A limit below 1 counts as 1. The check runs before adding, so a limit of 100000
            // allows exactly 100000 rows and throws on the next one.
            if (rows.Count >= Math.Max(1, limit))
                throw new InvalidDataException("The export row limit was exceeded.");
            rows.Add(row);
        }

        var localGroups = new Dictionary<string, List<FSGridDetailRow>>(StringComparer.Ordinal);
        // Local grouping runs only when no provider is given and some detail columns are exported.
        // Every local detail must contain the parent column, or an ArgumentException is thrown.
        if (provider is null && visibleDetails.Length > 0)
            foreach (var detail in localDetails)
            {
                if (string.IsNullOrWhiteSpace(parentColumn) ||
                    !detail.Values.TryGetValue(parentColumn, out var value))
                    throw new ArgumentException("A parent column is required for local details.");
                // Groups are keyed by the value's invariant text and compared ordinally with
                // keySelector's result, so a value of 42 only matches a parent key of "42".
                var group = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                if (!localGroups.TryGetValue(group, out var items))
                    localGroups[group] = items = new();
                items.Add(detail);
            }

        foreach (var parent in parents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var parentKey = keySelector(parent);
            IReadOnlyList<FSGridDetailRow> details;
            // With no detail columns to export, neither the provider nor the local groups are
            // consulted.
            if (visibleDetails.Length == 0)
            {
                details = Array.Empty<FSGridDetailRow>();
            }
            else if (provider is not null)
            {
                var page = await provider.QueryDetailsAsync(
                    new FSGridDetailQuery<TItem>(parent, parentKey, parentColumn),
                    cancellationToken);
                details = FSGridDetailData.Validate(page.Rows);
            }
            else
            {
                details = FSGridDetailData.Validate(localGroups.TryGetValue(parentKey, out var items) ? items : new List<FSGridDetailRow>());
            }

            var parentValues = visibleParents.Select(column => column.FormatDisplayValue(parent, localizer, culture)).ToArray();
            var exportedDetails = new List<IReadOnlyList<string>>();
            // The empty-detail row goes into the flat rows, but its Group has an empty Details
            // list.
            if (details.Count == 0)
                Add(parentValues.Concat(visibleDetails.Select(_ => "")).ToArray());

            foreach (var detail in details)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var detailValues = visibleDetails.Select(column => column.FormatDisplayValue(detail, localizer, culture)).ToArray();
                Add(parentValues.Concat(detailValues).ToArray());
                exportedDetails.Add(detailValues);
            }

            groups.Add(new Group(parentValues, exportedDetails));
        }
        return new Data(rows, columns)
        {
            ParentColumnCount = visibleParents.Length,
            Groups = groups
        };
    }
}
