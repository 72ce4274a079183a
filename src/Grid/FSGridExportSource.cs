/*
 * Gathers the rows for a grid export and returns them grouped for output. Normalize turns the grid
 * query into one unpaged request; for the All scope it also drops search and filters. CollectAsync
 * then reads rows from one source, chosen in this order: the current page, a dedicated exporter,
 * an in-memory list, or a paged data provider. Every row passes through one check that enforces
 * the row limit, rejects duplicate keys and observes cancellation. The collected rows are then
 * reordered by the request's group columns. FSGridExportText holds helpers that turn cell values
 * into plain text and guard CSV cells.
 */
using System.Globalization;

namespace MIVEMEX.Core.Grid;

public static class FSGridExportSource
{
    /// <summary>
    /// Resets paging so the whole result is requested as one page. Only the All scope clears
    /// search, filters and advanced filters; other scopes keep what the user applied.
    /// </summary>
    public static FSGridQuery Normalize(FSGridQuery query, FSGridExportScope scope) => query with
    {
        PageIndex=0, PageSize=int.MaxValue, Offset=null,
        Search=scope==FSGridExportScope.All?null:query.Search,
        Filters=scope==FSGridExportScope.All?null:query.Filters,
        AdvancedFilters=scope==FSGridExportScope.All?null:query.AdvancedFilters
    };

    public static async Task<IReadOnlyList<T>> CollectAsync<T>(IReadOnlyList<T> local,
        IReadOnlyList<T> page, IFSGridDataProvider<T>? provider, IFSGridExportProvider<T>? exporter,
        FSGridExportRequest request, IReadOnlyList<FSGridColumn<T>> columns,
        Func<T,string> keySelector, int limit = 100000, int batchSize = 1000,
        IFormatProvider? culture = null, CancellationToken cancellationToken = default)
    {
        // The keys set uses ordinal comparison, so keys that differ only in case count as distinct
        // rows.
        var result = new List<T>(); var keys = new HashSet<string>(StringComparer.Ordinal);
        void Add(T item)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A second row with an already-seen key is rejected rather than skipped, so the whole
            // export fails.
            if (result.Count >= limit || !keys.Add(keySelector(item))) throw new InvalidDataException("Export limit or duplicate record");
            result.Add(item);
        }
        // These clamps run before any Add call, so the limit is at least 1 and each provider batch
        // holds 1 to 5000 rows.
        limit = Math.Max(1,limit); batchSize = Math.Clamp(batchSize,1,5000);
        var query = Normalize(request.Query, request.Scope); request = request with { Query=query };
        // CurrentPage exports the rows already on screen and ignores the query and every source.
        if (request.Scope==FSGridExportScope.CurrentPage) foreach (var item in page) Add(item);
        else if (exporter is not null) await foreach (var item in exporter.ExportAsync(request,cancellationToken).WithCancellation(cancellationToken)) Add(item);
        else if (provider is null)
            foreach (var item in FSGridQueryProcessor.Apply(local,query,columns,culture).Items) Add(item);
        else
        {
            // The first response sets total; later pages must report the same count.
            int? total=null;
            do
            {
                // PageIndex and Offset both come from the rows collected so far. With batchSize
                // 1000 and 2000 rows collected, this asks for PageIndex 2 at Offset 2000.
                var current = await provider.QueryAsync(query with
                {
                    PageSize=batchSize, PageIndex=result.Count/batchSize, Offset=result.Count
                },cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Throws on a negative total, a total that changed between pages, a page larger
                // than the batch, or an empty page while rows are still owed. An empty result with
                // total 0 passes, and the loop ends after one call.
                if (current.TotalCount<0 || total is { } fixedTotal && fixedTotal!=current.TotalCount || current.Items.Count>batchSize || current.Items.Count==0 && result.Count<current.TotalCount)
                    throw new InvalidDataException("Export source changed or failed to advance");
                total=current.TotalCount;
                if (total>limit) throw new InvalidDataException("Export limit exceeded");
                foreach (var item in current.Items) Add(item);
                // Catches providers that return more rows than their own reported total.
                if (result.Count>total) throw new InvalidDataException("Inconsistent export total");
            }while(result.Count<total);
        }
        return Group(result,0).ToArray();
        // Recursively orders rows by each group column in turn and flattens the groups back into
        // one sequence. Group names with no matching column are skipped.
        IEnumerable<T> Group(IEnumerable<T> rows,int depth)
        {
            if(depth>=request.GroupColumns.Count)return rows;
            var column=columns.FirstOrDefault(column=>column.Name==request.GroupColumns[depth]);
            return column is null?Group(rows,depth+1):FSGridQueryProcessor.Group(rows,column,culture).SelectMany(group=>Group(group.Items,depth+1));
        }
    }
}
internal static class FSGridExportText
{
    public static string Clean(string? value)
    {
        // The value is sanitized first; tags are then replaced by spaces, entities decoded, and
        // whitespace runs collapsed to single spaces.
        var html = MIVEMEX.Core.Security.FSHtmlSecurity.SanitizeHtml(value,false);
        return System.Text.RegularExpressions.Regex.Replace(System.Net.WebUtility.HtmlDecode(
            System.Text.RegularExpressions.Regex.Replace(html,"<[^>]+>"," ")),@"\s+"," ").Trim();
    }
    /// <summary>
    /// A leading '+', '-', '=' or '@' gets an apostrophe so spreadsheets do not read the cell as a
    /// formula. Invariant-culture numbers such as "-12.5" are left as they are.
    /// </summary>
    public static string CsvSafe(string value) =>
        value.Length>0 && "+-=@".Contains(value[0]) && !decimal.TryParse(value,
            NumberStyles.Number,CultureInfo.InvariantCulture,out _) ? "'"+value : value;
}
