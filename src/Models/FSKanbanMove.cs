namespace MIVEMEX.Core.Models;

/// <summary>Intenção de movimento de um cartão na assinatura do provider.</summary>
public sealed record FSKanbanMove(
    string CardId,
    string SourceColumnId,
    string TargetColumnId,
    int TargetIndex);
