/*
 * Builds the value list and counts shown in a column's filter dropdown. QueryForColumn removes the
 * column's own filters, so the counts reflect only the other active filters. Build runs that query
 * over the source it is given, counts each distinct non-blank value per row, filters the values by
 * the search text and returns the first values in sorted order.
 */
using MIVEMEX.Core.Localization;

namespace MIVEMEX.Core.Grid;

public static class FSGridFacets
{
    public static FSGridQuery QueryForColumn(FSGridQuery query, string name) => query with
    {
        PageIndex=0, PageSize=int.MaxValue, Offset=null,
        Filters=query.Filters?.Where(pair=>pair.Key!=name).ToDictionary(),
        AdvancedFilters=query.AdvancedFilters?.Where(pair=>pair.Key!=name).ToDictionary()
    };

    public static FSGridFacetResult Build<T>(IEnumerable<T> authorizedSource,
        IReadOnlyList<FSGridColumn<T>> columns, FSGridFacetQuery request,
        IFormatProvider? culture = null, IFSLocalizer? localizer = null)
    {
        // An unknown or non-filterable column yields an empty, non-truncated result.
        var column=columns.FirstOrDefault(c=>c.Name==request.ColumnName && c.Filterable);
        if(column is null)return new(Array.Empty<FSGridFacetValue>(),0,false);
        var query=QueryForColumn(request.Query,request.ColumnName);
        var rows=FSGridQueryProcessor.Apply(authorizedSource,query,columns,culture).Items;
        // Counting is case-insensitive under the current culture, so "Red" and "red" share one
        // entry.
        var counts=new Dictionary<string,int>(StringComparer.CurrentCultureIgnoreCase);
        // Tag columns split each cell into tags. Distinct ensures a row adds at most one to each
        // value, even when a tag repeats.
        foreach(var row in rows)
            foreach(var value in (column.FilterKind==FSGridFilterKind.Tags?
                column.TagValues(column.FormatValue(row,culture)):
                [column.FormatValue(row,culture)]).Where(value=>!string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.CurrentCultureIgnoreCase))
                counts[value]=counts.GetValueOrDefault(value)+1;
        // A value matches the search if its raw key or its localized option text contains the
        // search text.
        var ordered=counts.Where(pair=>string.IsNullOrWhiteSpace(request.Search)||
            pair.Key.Contains(request.Search,StringComparison.CurrentCultureIgnoreCase)||
                column.OptionText(pair.Key,localizer).Contains(request.Search,StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(pair=>pair.Key,StringComparer.CurrentCultureIgnoreCase).ToArray();
        var limit=Math.Clamp(request.Limit,1,2000);
        // The third value reports truncation: it is true when more values matched than the clamped
        // limit of 1 to 2000.
        return new(ordered.Take(limit).Select(pair=>new FSGridFacetValue(pair.Key,pair.Value)).ToArray(),rows.Count,ordered.Length>limit);
    }
}
