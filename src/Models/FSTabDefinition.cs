using System.ComponentModel;
using Microsoft.AspNetCore.Components;

namespace MIVEMEX.Core.Models;

/// <summary>
/// Saved-state safe Blazor tab definition.
/// Content is a rich Razor fragment instead of the only text-only subcontrol exposed by the deleted WebControl.
/// </summary>
public sealed record FSTabDefinition(
    string Key,
    string Title,
    [property: Description("Conteúdo Razor da aba; substitui o subcontrole Web Forms e não executa HTML textual externo.")]
    RenderFragment Content,
    string? Icon = null,
    bool Disabled = false,
    string? TabCssClass = null,
    string? PanelCssClass = "m-1",
    bool Active = false)
{
    /// <summary>
    /// These read-only aliases return the same values as the English properties and hold no state
    /// of their own.
    /// </summary>
    public string Chave => Key;
    public string Titulo => Title;
    public string? Icone => Icon;
    public bool Desabilitada => Disabled;
    public bool Ativa => Active;
    public string? ClasseAba => TabCssClass;
    public string? ClassePainel => PanelCssClass;
}
