using MIVEMEX.Core.Components;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Tests;

public class KanbanTests : BunitContext
{
    private static readonly FSKanbanColumn[] Columns = [new("todo", "A fazer"), new("done", "Feito")];
    private static readonly FSKanbanCard[] Cards = [new("a", "todo", "Card A"), new("b", "todo", "Card B")];

    public KanbanTests()
    {
        Services.AddScoped<IFSLocalizer, FSLocalizer>();
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    [Fact]
    public void Moving_a_card_to_the_next_column_reports_the_move_and_the_new_state()
    {
        FSKanbanMove? move = null;
        var cut = Render<FSKanban>(p => p.Add(x => x.Colunas, Columns).Add(x => x.Cards, Cards)
            .Add(x => x.EstadoAlterado, (FSKanbanMove m) => move = m));

        cut.FindAll("[data-fs-kanban-card=a] button")[3].Click();

        Assert.Equal(new FSKanbanMove("a", "todo", "done", 0), move);
        Assert.Equal("""{"todo":["b"],"done":["a"]}""", cut.Find("[data-fs-kanban-state]").GetAttribute("value"));
    }
}
