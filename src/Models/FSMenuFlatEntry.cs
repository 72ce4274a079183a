namespace MIVEMEX.Core.Models;

/// <summary>Entrada de menu já materializada em lista plana.</summary>
public sealed record FSMenuFlatEntry(string Id, string? ParentId, FSMenuEntry Entry, int Order = 0);
