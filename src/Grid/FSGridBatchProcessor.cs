/*
 * Cuts one batch from a fully sorted result set and tracks batches on the client side.
 * FSGridBatchProcessor.Apply runs the query with paging switched off and sorts the rows with the
 * record key as a tie-breaker. It then starts either at an offset or just after the record a
 * cursor names, and returns up to Limit rows with a new cursor. FSGridBatchState.Accept folds each
 * returned batch into the running list, checking offsets, progress, totals and repeated cursors
 * before it changes any state.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace MIVEMEX.Core.Grid;
public static class FSGridBatchProcessor
{
  public static FSGridBatchResult<TItem> Apply<TItem>(IEnumerable<TItem> authorizedSource, IReadOnlyList<FSGridColumn<TItem>> columns, FSGridBatchQuery request, Func<TItem, string> keySelector, IFormatProvider? culture = null)
  {
    // Paging is cleared so the query processor returns every matching row and paging happens here
    // instead. The order text comes from OrderBy, or from CursorField when OrderBy is null, so
    // "Name desc" becomes ["Name","desc"].
    var query = request.Query with { PageIndex = 0, PageSize = int.MaxValue, Offset = null }; string[] order = (request.OrderBy ?? request.CursorField ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); int offset; CursorToken? sent;
    // The cursor field must exactly match an existing column name (ordinal comparison).
    if(request.CursorField is not null && !columns.Any(column=>column.Name==request.CursorField)){throw new ArgumentException("Unknown cursor field");}
    // The batch order is used only when the query has no sort column of its own.
    if(string.IsNullOrWhiteSpace(query.SortColumn)&&order.Length!=0)
    {
      // At most two tokens are allowed: the first must be a column name, the optional second must
      // be asc or desc in any case, so "Name up" throws.
      if(order.Length>2||!columns.Any(column=>column.Name==order[0])
      ||order.Length==2&&order[1].ToLowerInvariant() is not ("asc"or"desc"))
      {throw new ArgumentException("Unknown batch order");}
      // "Name DESC" sorts descending, while a lone "Name" sorts ascending.
      query=query with{SortColumn=order[0],SortDirection=order.Length==2&&order[1].Equals("desc",StringComparison.OrdinalIgnoreCase)?FSGridSortDirection.Descending:FSGridSortDirection.Ascending};
    }
    IReadOnlyList<TItem> full = FSGridQueryProcessor.Apply<TItem>(authorizedSource, query, columns, culture).Items;
    // A null or unknown SortColumn yields null here, so the rows are then sorted by key alone.
    FSGridColumn<TItem>? sortColumn = columns.FirstOrDefault(column=>column.Name==query.SortColumn);
    // The ordinal key tie-break makes the order total, so a key maps to exactly one position and a
    // cursor resumes at the same place on every call.
    var sourceItems = (sortColumn is null
      ? full.OrderBy(keySelector, StringComparer.Ordinal)
      : query.SortDirection == FSGridSortDirection.Descending
        ? full.OrderByDescending(sortColumn.Value, FSGridQueryProcessor.ValueComparer).ThenBy(keySelector, StringComparer.Ordinal)
        : full.OrderBy(sortColumn.Value, FSGridQueryProcessor.ValueComparer).ThenBy(keySelector, StringComparer.Ordinal)
    ).ToArray();
    // Duplicate keys would make the cursor lookup below ambiguous, so they are rejected after
    // sorting.
    if(sourceItems.Select(keySelector).Distinct(StringComparer.Ordinal).Count()!=sourceItems.Length){throw new InvalidDataException("Duplicate source key");}
    // Scope is the SHA-256 hex of the serialized query, CursorField and OrderBy, so a cursor
    // issued under other filters or sorting is refused. Negative offsets become 0. A valid cursor
    // overrides the offset: if its key sits at index 9, the batch starts at 10. JSON "null" throws
    // InvalidDataException.
    string scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { query, request.CursorField, request.OrderBy }))));offset=Math.Max(0, request.Offset);sent=request.Cursor is null?null:JsonSerializer.Deserialize<CursorToken>(Encoding.UTF8.GetString(Convert.FromBase64String(request.Cursor)))??throw new InvalidDataException();if(sent is not null){if(sent.Scope!=scope){throw new InvalidDataException("Cursor query changed");}int found = Array.FindIndex(sourceItems, item=>keySelector(item)==sent!.Key); if(found < 0){throw new InvalidDataException("Cursor record disappeared");}offset=found+1;}
    // Limit is clamped to 1..5000, so 0 takes 1 row. With 25 rows, offset 20 and limit 10, five
    // rows return and hasMore is false. A next cursor is issued only when more rows remain,
    // CursorField is set and the batch is non-empty; it carries the last row's key.
    var items=sourceItems.Skip(offset).Take(Math.Clamp(request.Limit,1,5000)).ToArray(); bool hasMore=(offset+items.Length)<sourceItems.Length; string? next=hasMore && !string.IsNullOrWhiteSpace(request.CursorField) && items.Length>0 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new CursorToken(scope, keySelector(items[^1]))))) : null;
    // The count passed here is the size of the whole sorted set, not of this batch.
    return new FSGridBatchResult<TItem>(items, hasMore, sourceItems.Length, next);
  }
  /// <summary>
  /// Serialized to JSON, then to UTF-8 Base64, to form the opaque cursor string.
  /// </summary>
  private sealed record CursorToken(string Scope,string Key);
}
public sealed class FSGridBatchState<TItem>
{
  /// <summary>
  /// Every cursor accepted so far, kept so that a result handing back one already seen is rejected.
  /// </summary>
  private readonly HashSet<string> _cursors = new(StringComparer.Ordinal);
  /// <summary>
  /// Offset counts the items received across results, not the deduplicated Items count, and the
  /// next request must start there.
  /// </summary>
  public IReadOnlyList<TItem> Items { get; private set; } = Array.Empty<TItem>(); public int Offset { get; private set; }
  public int? Total { get; private set; } public bool HasMore { get; private set; } = true;
  public string? Cursor { get; private set; }
  /// <summary>
  /// All checks run before any property is assigned, so a throw leaves the state as it was.
  /// </summary>
  public void Accept(FSGridBatchQuery request, FSGridBatchResult<TItem> result,Func<TItem,string> keySelector)
  {
    // The request must start at the current Offset, the batch may not exceed Limit, and a negative
    // total is rejected; a null total is allowed.
    if(request.Offset!=Offset||result.Items.Count>request.Limit||result.TotalCount is < 0){throw new InvalidDataException("Invalid batch contract");}
    // Earlier batches win when a key repeats, because DistinctBy keeps the first occurrence.
    TItem[] combined=Items.Concat(result.Items).DistinctBy(keySelector,StringComparer.Ordinal).ToArray();
    if(combined.Any(item=>string.IsNullOrWhiteSpace(keySelector(item)))){throw new InvalidDataException("Missing record key");}
    // A missing total falls back to the last known one. Claiming more rows while adding no new
    // key, or after reaching the total, is rejected: with 10 held, 10 new and total 20, HasMore
    // true throws.
    int? total=result.TotalCount ?? Total; if(result.HasMore&&(combined.Length==Items.Count||total is not null&&combined.Length>=total.Value))throw new InvalidDataException("Batch made no progress");
    // A final batch must land exactly on the known total.
    if(!result.HasMore&&total is not null&&combined.Length!=total.Value)throw new InvalidDataException("Unverified completion");
    if(total is not null&&total.Value<combined.Length)throw new InvalidDataException("Invalid total");
    if(result.HasMore&&result.NextCursor is not null&&_cursors.Contains(result.NextCursor))throw new InvalidDataException("Repeated cursor");
    // Checked arithmetic raises OverflowException instead of wrapping to a negative offset.
    int nextOffset=checked(Offset+result.Items.Count);
    // The cursor is dropped once no more rows remain.
    Items=combined;Total=total;HasMore=result.HasMore;Cursor=result.HasMore?result.NextCursor:null;Offset=nextOffset;
    if(Cursor is not null){_=_cursors.Add(Cursor);}
  }
}
