/*
 * Renders a Kanban board whose cards move between and within columns by drag-and-drop or keyboard,
 * and keeps a JSON state string in step with the cards. A posted EstadoJson is applied once for
 * each distinct value, checked against the Cards parameter and the resolved columns, and a valid
 * result replaces the displayed cards. Every move goes through MoveAsync, which builds the new
 * card list, reserializes it, records it as applied and raises three callbacks. Dragging works
 * through _dragCardId, which BeginDrag sets and DropAsync consumes.
 */
using System.Text.Json;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MIVEMEX.Core.Models;
using MIVEMEX.Core.Security;
using MIVEMEX.Core.Localization;

namespace MIVEMEX.Core.Components;

public partial class FSKanban : FSComponentBase
{
    [Inject] private IFSLocalizer Localizer { get; set; } = null!;
    [Parameter] public int ID_Componente { get; set; } = 0;
    [Parameter] public int IDComponentePai { get; set; } = 0;
    [Parameter] public string ComponenteFilho { get; set; } = null!;
    [Parameter] public string Subtitulo { get; set; } = null!;
    [Parameter] public EventCallback<IReadOnlyList<FSKanbanCard>> CardsChanged { get; set; }
    [Parameter] public EventCallback<FSKanbanMove> EstadoAlterado { get; set; }
    [Parameter] public string OnClientMove { get; set; } = null!;
    [Parameter] public string EstadoJson { get; set; } = null!;
    [Parameter] public EventCallback<string> EstadoJsonChanged { get; set; }
    /// <summary>
    /// True after a posted state applies or a move succeeds; false after a state is rejected or a
    /// move raises ArgumentException.
    /// </summary>
    public bool EstadoPostadoValido { get; private set; }
    private string ComponentToken => ResolveComponentToken(ID_Componente);
    private string RootId => ID_Componente > 0 ? $"FSKanban_{ComponentToken}" : EffectiveId + "_FSKanban";
    private string StateId => RootId + "_State";
    private string RootCssClass => "fs-kanban" + (string.IsNullOrWhiteSpace(KanbanCssClass) ? string.Empty : " " + KanbanCssClass.Trim());
    [Parameter] public string Titulo { get; set; } = "Kanban";
    [Parameter] public IReadOnlyList<FSKanbanColumn> Colunas { get; set; } = [];
    [Parameter] public IReadOnlyList<FSKanbanCard> Cards { get; set; } = [];
    [Parameter] public string SeparadorItens { get; set; } = ";;";
    [Parameter] public string SeparadorCampos { get; set; } = "|";
    [Parameter] public bool MostrarContador { get; set; } = true;
    [Parameter] public bool PermitirArrastar { get; set; } = true;
    [Parameter] public int AlturaMinimaColuna { get; set; } = 260;
    [Parameter] public string KanbanCssClass { get; set; } = string.Empty;
    [Parameter] public bool MostrarControlesAcessiveis { get; set; } = true;
    private string ResolvedTitle => !string.IsNullOrWhiteSpace(Titulo)
        ? Titulo
        : T("kanban.title", "Kanban");
    private IReadOnlyList<FSKanbanColumn> ResolvedColumns => Colunas.Count > 0 ? Colunas : DefaultColumns;
    /// <summary>
    /// Once a state or a move has produced _stateCards, the Cards parameter is no longer shown or
    /// used for moves.
    /// </summary>
    private IReadOnlyList<FSKanbanCard> ResolvedCards => _stateCards ?? Cards;
    private IReadOnlyList<FSKanbanColumn> DefaultColumns =>
    [
        new FSKanbanColumn("todo", T("kanban.todo", "A fazer"), "#6c757d"),
        new FSKanbanColumn("doing", T("kanban.doing", "Em andamento"), "#0d6efd"),
        new FSKanbanColumn("done", T("kanban.done", "Concluído"), "#198754")
    ];
    protected override void OnParametersSet()
    {
        // The comparison with _appliedState keeps the same string from being parsed again on every
        // parameter update.
        if (string.IsNullOrWhiteSpace(EstadoJson) || string.Equals(_appliedState, EstadoJson, StringComparison.Ordinal)) return;
        EstadoPostadoValido = MIVEMEX.Core.Kanban.FSKanbanState.TryApplyState(EstadoJson, Cards, ResolvedColumns, out var cards, out var normalized);
        // Recorded even when the state is invalid, so a bad string is not retried until it
        // changes.
        _appliedState = EstadoJson;
        if (!EstadoPostadoValido) return;
        _stateCards = cards;
        EstadoJson = normalized;
    }
    /// <summary>
    /// Characters that are not letters or digits become underscores, so "em andamento" becomes
    /// RootId + "_em_andamento".
    /// </summary>
    private string ColumnHeadingId(string columnId) => RootId + "_" + new string(columnId.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    /// <summary>
    /// The height never drops below 180px: a value of 100 gives 180px, while the default 260 stays
    /// 260px.
    /// </summary>
    private string ColumnStyle(string? color) => $"--fs-kanban-color:{FSCssSecurity.Color(color, "#6c757d")};min-height:{Math.Max(180, AlturaMinimaColuna)}px";
    private string BadgeStyle(string? color) => "background:" + FSCssSecurity.Color(color, "#6c757d");
    /// <summary>
    /// The match ignores case and yields -1 when no column has that id.
    /// </summary>
    private int ColumnIndex(string id) => ResolvedColumns.ToList().FindIndex(column => string.Equals(column.Id, id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// With dragging disabled the id is cleared, so a later drop does nothing.
    /// </summary>
    private void BeginDrag(string cardId) => _dragCardId = PermitirArrastar ? cardId : null;
    private void EndDrag() => _dragCardId = null;
    private async Task DropAsync(string columnId, int index)
    {
        if (_dragCardId == null) return;
        var cardId = _dragCardId;
        // The id is cleared before awaiting, so a second drop event cannot move the same card
        // again.
        _dragCardId = null;
        await MoveAsync(cardId, columnId, index);
    }
    private Task ReorderAsync(FSKanbanCard card, int index) => MoveAsync(card.Id, card.ColumnId, index);
    private Task MoveAcrossAsync(FSKanbanCard card, int delta)
    {
        var target = ColumnIndex(card.ColumnId) + delta;
        // A target outside the columns does nothing; otherwise the card's index is the target
        // column's current card count, which appends it at the end.
        return target < 0 || target >= ResolvedColumns.Count ? Task.CompletedTask : MoveAsync(card.Id, ResolvedColumns[target].Id, ResolvedCards.Where(item => string.Equals(item.ColumnId, ResolvedColumns[target].Id, StringComparison.OrdinalIgnoreCase)).Count());
    }
    private async Task KeyDownAsync(KeyboardEventArgs args, FSKanbanCard card, int index)
    {
        if (!PermitirArrastar) return;
        // Ctrl with Left or Right moves the card across columns; Up or Down without Ctrl shifts it
        // one place within its column.
        if (args.CtrlKey && args.Key is "ArrowLeft" or "ArrowRight") await MoveAcrossAsync(card, args.Key == "ArrowLeft" ? -1 : 1);
        else if (!args.CtrlKey && args.Key == "ArrowUp") await ReorderAsync(card, index - 1);
        else if (!args.CtrlKey && args.Key == "ArrowDown") await ReorderAsync(card, index + 1);
    }
    private async Task MoveAsync(string cardId, string columnId, int index)
    {
        try
        {
            _stateCards = MIVEMEX.Core.Kanban.FSKanbanState.Move(ResolvedCards, ResolvedColumns, cardId, columnId, index, out var move);
            EstadoJson = MIVEMEX.Core.Kanban.FSKanbanState.Serialize(_stateCards, ResolvedColumns);
            // The new string is marked as applied so that, when the parent echoes it back,
            // OnParametersSet does not apply it again.
            _appliedState = EstadoJson;
            EstadoPostadoValido = true;
            // Callbacks fire in order: cards, then JSON, then the move details.
            await CardsChanged.InvokeAsync(_stateCards);
            await EstadoJsonChanged.InvokeAsync(EstadoJson);
            await EstadoAlterado.InvokeAsync(move);
        }
        catch (ArgumentException)
        {
            EstadoPostadoValido = false;
        }
    }
    private string T(string key, string fallback) => Localizer.Get(key, fallback);
    private string? _dragCardId;
    private string? _appliedState;
    private IReadOnlyList<FSKanbanCard>? _stateCards;
}
