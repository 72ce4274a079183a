/*
 * Turns flat rows linked by parent IDs into a nested, read-only menu tree. IDs are trimmed and
 * matched ignoring case. Child IDs are grouped under each parent, then nodes are built
 * leaves-first from a queue, so every child exists before its parent. Siblings and roots are
 * sorted by Order, and equal Orders keep their input position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVEMEX.Core.Models;

/// <summary>
/// Builds the immutable, deterministically sorted tree shared by guided and keyboard menu navigation.
/// </summary>
public static class FSMenuTree
{
    public static IReadOnlyList<FSMenuEntry> Build(IEnumerable<FSMenuFlatEntry> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The input position is kept as the tie-breaker for sorting entries with equal Order.
        var rows = source.Select((row, index) => (row, index)).ToArray();
        var nodes = new Dictionary<string, (FSMenuFlatEntry Entry, int Index)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (row, index) in rows)
        {
            // Rows must not carry children, since nesting comes only from ParentId.
            if (row is null || string.IsNullOrWhiteSpace(row.Id) || row.Entry is null || row.Entry.Children is { Count: > 0 })
                throw new ArgumentException("Flat menu rows require an ID and entry without children.", nameof(source));
            var normalized = row with
            {
                Id = row.Id.Trim(),
                ParentId = string.IsNullOrWhiteSpace(row.ParentId) ? null : row.ParentId!.Trim(),
            };
            if (!nodes.TryAdd(normalized.Id, (normalized, index))) throw new ArgumentException("Duplicate menu ID.", nameof(source));
        }
        var children = nodes.Keys.ToDictionary(id => id, _ => new List<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var (entry, _) in nodes.Values)
        {
            if (entry.ParentId is null) continue;
            // A ParentId naming no row throws, and roots are skipped above.
            if (!children.TryGetValue(entry.ParentId, out var siblings)) throw new ArgumentException("Missing menu parent.", nameof(source));
            siblings.Add(entry.Id);
        }
        // The count of unbuilt children per node; nodes with zero (leaves) start ready.
        var remaining = children.ToDictionary(pair => pair.Key, pair => pair.Value.Count, StringComparer.OrdinalIgnoreCase);
        var ready = new Queue<string>(remaining.Where(pair => pair.Value == 0).Select(pair => pair.Key));
        var built = new Dictionary<string, FSMenuEntry>(StringComparer.OrdinalIgnoreCase);
        string[] Ordered(IEnumerable<string> ids) => ids.OrderBy(id => nodes[id].Entry.Order).ThenBy(id => nodes[id].Index).ToArray();
        while (ready.TryDequeue(out var id))
        {
            var (entry, _) = nodes[id];
            built[id] = entry.Entry with { IDItem = entry.Id, Children = Array.AsReadOnly(Ordered(children[id]).Select(child => built[child]).ToArray()) };
            // A parent is queued only after its last child is built, which makes the built[child]
            // lookups above succeed.
            if (entry.ParentId is not null && --remaining[entry.ParentId] == 0) ready.Enqueue(entry.ParentId);
        }
        // Nodes on a cycle never reach zero, so they stay unbuilt; for example, A under B and B
        // under A.
        if (built.Count != nodes.Count) throw new ArgumentException("Cyclic menu hierarchy.", nameof(source));
        return Array.AsReadOnly(Ordered(nodes.Values.Where(node => node.Entry.ParentId is null).Select(node => node.Entry.Id)).Select(id => built[id]).ToArray());
    }
}
