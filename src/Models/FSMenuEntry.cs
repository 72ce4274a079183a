/*
 * Describes one menu item as an immutable record that can nest into a tree through Children. The
 * constructor fills the core fields, while the rest are set only through object initializers.
 * Texto, Icone, Ativo and Desabilitado are aliases that read and write the same values as their
 * English counterparts, and Policy, Roles and Permissions carry authorization data with the item.
 */
using System.ComponentModel;

namespace MIVEMEX.Core.Models;

/// <summary>Item do FSMenu.</summary>
public sealed record FSMenuEntry
{
    /// <summary>
    /// Optional arguments default to null or false, so new FSMenuEntry("Home") gives a leaf item
    /// with no link and no authorization data.
    /// </summary>
    public FSMenuEntry(
        string Text,
        string? Url = null,
        string? Icon = null,
        string? Badge = null,
        bool Disabled = false,
        IReadOnlyList<FSMenuEntry>? Children = null,
        string? Policy = null,
        IReadOnlyList<string>? Roles = null,
        IReadOnlyList<string>? Permissions = null)
    {
        this.Text = Text;
        this.Url = Url;
        this.Icon = Icon;
        this.Badge = Badge;
        this.Disabled = Disabled;
        this.Children = Children;
        this.Policy = Policy;
        this.Roles = Roles;
        this.Permissions = Permissions;
    }

    /// <summary>Internal local item id used for internal menu-state.</summary>
    public string? IDItem { get; init; }
    public string Text { get; init; }
    /// <summary>
    /// Both names write the same property, so if an initializer sets both Text and Texto, the one
    /// listed later wins.
    /// </summary>
    public string? Texto { get => Text; init => Text = value; }
    public string? Url { get; init; }
    public string? Icon { get; init; }
    public string? Icone { get => Icon; init => Icon = value; }
    public string? Badge { get; init; }
    public string? Target { get; init; }
    public string? Tooltip { get; init; }
    public string? CssClass { get; init; }
    public string? LinkCssClass { get; init; }
    public bool Active { get; init; }
    public bool Ativo { get => Active; init => Active = value; }
    public bool Disabled { get; init; }
    public bool Desabilitado { get => Disabled; init => Disabled = value; }
    public bool Divisor { get; init; }
    public bool Cabecalho { get; init; }
    /// <summary>
    /// Single strings kept apart from the list-typed Roles and Permissions; this record does not
    /// relate the two.
    /// </summary>
    public string? PerfisPermitidos { get; init; }
    public string? PermissoesPermitidas { get; init; }
    public IReadOnlyDictionary<string, string>? DataAttributes { get; init; }
    [Description("Descendentes tipados, na ordem de exibição; o host converte sua fonte plana/SQL para esta árvore.")]
    public IReadOnlyList<FSMenuEntry>? Children { get; init; }
    [Description("Policy de autorização ASP.NET Core; ocultar o item não substitui autorização da rota ou operação.")]
    public string? Policy { get; init; }
    public IReadOnlyList<string>? Roles { get; init; }
    public IReadOnlyList<string>? Permissions { get; init; }
}
