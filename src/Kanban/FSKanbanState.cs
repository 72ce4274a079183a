/*
 * Converts between a card list and a JSON map from each column id to its ordered card ids, and
 * moves single cards. TryApplyState reads such a map and rebuilds the card order, Serialize writes
 * the map back, and Move relocates one card. All ids are compared ignoring case.
 */
using System.Text.Json;
using MIVEMEX.Core.Models;

namespace MIVEMEX.Core.Kanban;

/// <summary>Kanban state as JSON: each column id with the ordered ids of its cards.</summary>
public static class FSKanbanState
{
    /// <summary>
    /// Returns false, with cards unchanged and normalized empty, on invalid or null JSON, an
    /// unknown column, a null id list, or an unknown, null or repeated card id. Cards that the JSON
    /// leaves out keep their relative order and go after the placed ones.
    /// </summary>
    public static bool TryApplyState(string json, IReadOnlyList<FSKanbanCard> cards, IReadOnlyList<FSKanbanColumn> columns,
        out IReadOnlyList<FSKanbanCard> result, out string normalized)
    {
        result = cards;
        normalized = string.Empty;
        Dictionary<string, string[]>? state;
        try { state = JsonSerializer.Deserialize<Dictionary<string, string[]>>(json); }
        catch (JsonException) { return false; }
        if (state is null) return false;

        // Two cards whose ids differ only in case make ToDictionary throw.
        var byId = cards.ToDictionary(card => card.Id, StringComparer.OrdinalIgnoreCase);
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<FSKanbanCard>();
        foreach (var (columnId, ids) in state)
        {
            var column = columns.FirstOrDefault(item => string.Equals(item.Id, columnId, StringComparison.OrdinalIgnoreCase));
            if (column is null || ids is null) return false;
            foreach (var id in ids)
            {
                if (id is null || !byId.TryGetValue(id, out var card) || !placed.Add(id)) return false;
                // The copy takes the column's own id, so the casing used in the JSON key is not
                // kept.
                ordered.Add(card with { ColumnId = column.Id });
            }
        }
        ordered.AddRange(cards.Where(card => !placed.Contains(card.Id)));
        result = ordered;
        normalized = Serialize(ordered, columns);
        return true;
    }

    /// <summary>
    /// Throws ArgumentException for an unknown card or column. The index is clamped to the number
    /// of other cards in the target column. The card goes before the card now at that index, or
    /// after the column's last card, or at the end of the list if the column is empty. Example: the
    /// target holds X and Y at positions 1 and 4 of rest; index 1 inserts at 4, before Y, while
    /// index 9 clamps to 2 and inserts at 5.
    /// </summary>
    public static IReadOnlyList<FSKanbanCard> Move(IReadOnlyList<FSKanbanCard> cards, IReadOnlyList<FSKanbanColumn> columns,
        string cardId, string targetColumnId, int targetIndex, out FSKanbanMove move)
    {
        var card = cards.FirstOrDefault(item => string.Equals(item.Id, cardId, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Unknown card.", nameof(cardId));
        var column = columns.FirstOrDefault(item => string.Equals(item.Id, targetColumnId, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Unknown column.", nameof(targetColumnId));
        var rest = cards.Where(item => !ReferenceEquals(item, card)).ToList();
        var inTarget = rest.Where(item => string.Equals(item.ColumnId, column.Id, StringComparison.OrdinalIgnoreCase)).ToList();
        var index = Math.Clamp(targetIndex, 0, inTarget.Count);
        var position = index < inTarget.Count ? rest.IndexOf(inTarget[index])
            : inTarget.Count > 0 ? rest.IndexOf(inTarget[^1]) + 1 : rest.Count;
        rest.Insert(position, card with { ColumnId = column.Id });
        move = new FSKanbanMove(card.Id, card.ColumnId, column.Id, index);
        return rest;
    }

    /// <summary>
    /// Every column appears, an empty one as []. Cards whose ColumnId matches no column are left
    /// out.
    /// </summary>
    public static string Serialize(IReadOnlyList<FSKanbanCard> cards, IReadOnlyList<FSKanbanColumn> columns) =>
        JsonSerializer.Serialize(columns.ToDictionary(column => column.Id, column => cards
            .Where(card => string.Equals(card.ColumnId, column.Id, StringComparison.OrdinalIgnoreCase))
            .Select(card => card.Id).ToArray()));
}
