/*
 * Tests a two-column kanban board through the rendered component and through its static state
 * helpers. The state is JSON that maps each column key to its ordered card ids. The rendered tests
 * click a move button or post a state, then read the hidden state field.
 */
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Kanban;
using MIVEMEX.Core.Models;

namespace MIVEMEX.Core.Tests;

public class KanbanTests : HostContext
{
    private static readonly FSKanbanColumn[] Columns = [new("todo", "A fazer"), new("done", "Feito")];
    private static readonly FSKanbanCard[] Cards = [new("a", "todo", "Card A"), new("b", "todo", "Card B")];

    [Fact]
    public void Moving_a_card_to_the_next_column_reports_the_move_and_the_new_state()
    {
        FSKanbanMove? move = null;
        var cut = Render<FSKanban>(p => p.Add(x => x.Colunas, Columns).Add(x => x.Cards, Cards)
            .Add(x => x.EstadoAlterado, (FSKanbanMove m) => move = m));

        // Going by the assertions below, the fourth button of card a is the one that moves it one
        // column to the right.
        cut.FindAll("[data-fs-kanban-card=a] button")[3].Click();

        Assert.Equal(new FSKanbanMove("a", "todo", "done", 0), move);
        Assert.Equal("""{"todo":["b"],"done":["a"]}""", cut.Find("[data-fs-kanban-state]").GetAttribute("value"));
    }

    [Fact]
    public void A_posted_state_restores_the_cards_to_their_columns()
    {
        var cut = Render<FSKanban>(p => p.Add(x => x.Colunas, Columns).Add(x => x.Cards, Cards)
            .Add(x => x.EstadoJson, """{"done":["B"]}"""));

        Assert.Equal("Card B", cut.Find("[data-fs-kanban-column=done] .fs-kanban__card-title").TextContent);
        Assert.Equal("""{"todo":["a"],"done":["b"]}""", cut.Find("[data-fs-kanban-state]").GetAttribute("value"));
        Assert.True(cut.Instance.EstadoPostadoValido);
    }

    [Theory]
    [InlineData("a", "todo", 9, 1, """{"todo":["b","a"],"done":[]}""")]
    [InlineData("b", "todo", -4, 0, """{"todo":["b","a"],"done":[]}""")]
    [InlineData("b", "DONE", 0, 0, """{"todo":["a"],"done":["b"]}""")]
    public void Move_clamps_the_index_within_the_target_column(string card, string column, int index, int placed, string state)
    {
        var cards = FSKanbanState.Move(Cards, Columns, card, column, index, out var move);

        Assert.Equal(placed, move.TargetIndex);
        Assert.Equal(state, FSKanbanState.Serialize(cards, Columns));
    }

    [Theory]
    [InlineData("x", "todo")]
    [InlineData("a", "doing")]
    public void Move_of_an_unknown_card_or_to_an_unknown_column_throws(string card, string column) =>
        Assert.Throws<ArgumentException>(() => FSKanbanState.Move(Cards, Columns, card, column, 0, out _));

    /// <summary>
    /// The rejected inputs are malformed JSON, a JSON null, an unknown column, an unknown card and
    /// a card listed in two columns.
    /// </summary>
    [Theory]
    [InlineData("{not json")]
    [InlineData("null")]
    [InlineData("""{"doing":["a"]}""")]
    [InlineData("""{"todo":["x"]}""")]
    [InlineData("""{"todo":["a"],"done":["a"]}""")]
    public void A_bad_state_is_rejected_and_the_cards_kept(string json)
    {
        Assert.False(FSKanbanState.TryApplyState(json, Cards, Columns, out var result, out _));
        // On rejection the caller's own array comes back, not a copy.
        Assert.Same(Cards, result);
    }
}
