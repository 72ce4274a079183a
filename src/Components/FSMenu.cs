using MIVEMEX.Core.Authentication;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel;
using System.Security.Claims;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Menu Bootstrap nativo Blazor: horizontal, vertical ou sidebar.
/// </summary>
public class FSMenu : FSComponentBase
{
    /// <summary>
    /// MCP PARAMETER: ID_Componente | Campo=ID_Componente | Req=Não | Vazio=Gerado automaticamente ou literal e nulo | Mapeamento=ID Componente | Descrição=Identificador lógico/DOM do componente. Mantido por compatibilidade com componentes Web Forms migrados
    /// </summary>
    [Parameter] public int ID_Componente { get; set; }

    /// <summary>
    /// MCP PARAMETER: Titulo | Campo=Titulo | Req=Não | Vazio="Menu" | Mapeamento=Título | Descrição=Valor do parâmetro Titulo
    /// </summary>
    [Parameter] public string Titulo { get; set; } = "Menu";

    /// <summary>
    /// MCP PARAMETER: IconeTitulo | Campo=IconeTitulo | Req=Não | Vazio=Nulo (sem valor) | Mapeamento=Ícone Título | Descrição=Valor do parâmetro IconeTitulo
    /// </summary>
    [Parameter] public string IconeTitulo { get; set; }

    /// <summary>
    /// MCP PARAMETER: UrlTitulo | Campo=UrlTitulo | Req=Não | Vazio="#" | Mapeamento=URL Título | Descrição=Valor do parâmetro UrlTitulo
    /// </summary>
    [Parameter] public string UrlTitulo { get; set; } = "#";

    /// <summary>
    /// MCP PARAMETER: ActiveUrl | Campo=ActiveUrl | Req=Não | Vazio=Nulo (sem valor) | Mapeamento=URL Ativa | Descrição=URL da página atual para calcular o estado ativo compatível com ItemPadrao do FSPageActionList
    /// </summary>
    [Parameter] public string ActiveUrl { get; set; }

    /// <summary>
    /// MCP PARAMETER: MostrarTitulo | Campo=MostrarTitulo | Req=Não | Vazio=True | Mapeamento=Mostrar Título | Descrição=Exibe ou oculta o título do menu. Valores aceitos: True, False
    /// </summary>
    [Parameter] public bool MostrarTitulo { get; set; } = true;

    /// <summary>
    /// MCP PARAMETER: Itens | Campo=Itens | Req=Não | Vazio=Objeto Vazio | Mapeamento=Itens do Menu | Descrição=Árvore tipada de itens do componente. Coleção de valores aceitos: Text, Url, Icon, DataAttributes (Dictionary<String, String>), Disabled, IDItem, Policy, Roles, Permissions, Children (mesma estrutura em cascata)
    /// </summary>
    [Parameter] public IReadOnlyList<FSMenuEntry> Itens { get; set; } = [];

    /// <summary>
    /// MCP PARAMETER: SeparadorItens | Campo=SeparadorItens | Req=Não | Vazio=;; | Mapeamento=Separador dos Itens | Descrição=Metadado legado: o Core não lê Session nem interpreta Itens serializados; forneça árvore tipada e requisitos de autorização
    /// </summary>
    [Description("Metadado legado: o Core não lê Session nem interpreta Itens serializados; forneça árvore tipada e requisitos de autorização.")]
    [Parameter] public string SeparadorItens { get; set; } = ";;";

    /// <summary>
    /// MCP PARAMETER: SeparadorCampos | Campo=SeparadorCampos | Req=Não | Vazio=| | Mapeamento=Separador de Campos | Descrição=Metadado legado: o Core não lê Session nem interpreta Itens serializados; forneça árvore tipada e requisitos de autorização
    /// </summary>
    [Description("Metadado legado: o Core não lê Session nem interpreta Itens serializados; forneça árvore tipada e requisitos de autorização.")]
    [Parameter] public string SeparadorCampos { get; set; } = "|";

    /// <summary>
    /// MCP PARAMETER: Orientacao | Campo=Orientacao | Req=Não | Vazio=Horizontal | Mapeamento=Orientação | Descrição=Orientação do menu | Valores=Horizontal|Vertical|Sidebar
    /// </summary>
    [Parameter] public string Orientacao { get; set; } = "horizontal";

    /// <summary>
    /// MCP PARAMETER: Tema | Campo=Tema | Req=Não | Vazio=Claro (light) | Mapeamento=Tema | Descrição=Tema visual do menu horizontal | Valores=Claro (light)|Escuro (dark)
    /// </summary>
    [Parameter] public string Tema { get; set; } = "light";

    /// <summary>
    /// MCP PARAMETER: ExpandirBreakpoint | Campo=ExpandirBreakpoint | Req=Não | Vazio=lg | Mapeamento=Breakpoint | Descrição=Breakpoint Bootstrap responsivo para horizontal e sidebar
    /// </summary>
    [Parameter] public string ExpandirBreakpoint { get; set; } = "lg";

    /// <summary>
    /// MCP PARAMETER: ContainerFluid | Campo=ContainerFluid | Req=Não | Vazio=True | Mapeamento=Container Fluid | Descrição=Usa container-fluid quando verdadeiro. Valores aceitos: True, False
    /// </summary>
    [Parameter] public bool ContainerFluid { get; set; } = true;

    /// <summary>
    /// MCP PARAMETER: MostrarToggleMobile | Campo=MostrarToggleMobile | Req=Não | Vazio=True | Mapeamento=Toggle Mobile | Descrição=Exibe o botão Bootstrap de colapso responsivo. Valores aceitos: True, False
    /// </summary>
    [Parameter] public bool MostrarToggleMobile { get; set; } = true;

    /// <summary>
    /// MCP PARAMETER: DropdownCssClass | Campo=DropdownCssClass | Req=Não | Vazio=dropdown-menu | Mapeamento=CSS Dropdown | Descrição=CSS aplicado aos painéis de submenu horizontais
    /// </summary>
    [Parameter] public string DropdownCssClass { get; set; } = "dropdown-menu";

    /// <summary>
    /// MCP PARAMETER: SessionPerfilKey | Campo=SessionPerfilKey | Req=Não | Vazio=Perfil | Mapeamento=Chave da Sessão do Perfil | Descrição=Metadado legado: o Core não lê Session nem interpreta Itens serializados; forneça árvore tipada e requisitos de autorização
    /// </summary>
    [Description("Metadado legado: o Core não lê Session nem interpreta Itens serializados; forneça árvore tipada e requisitos de autorização.")]
    [Parameter] public string SessionPerfilKey { get; set; } = "Perfil";

    /// <summary>
    /// MCP PARAMETER: SessionPermissoesKey | Campo=SessionPermissoesKey | Req=Não | Vazio=Permissoes | Mapeamento=Chave da Sessão das Permissões | Descrição=Metadado legado: o Core não lê Session nem interpreta Itens serializados; forneça árvore tipada e requisitos de autorização
    /// </summary>
    [Description("Metadado legado: o Core não lê Session nem interpreta Itens serializados; forneça árvore tipada e requisitos de autorização.")]
    [Parameter] public string SessionPermissoesKey { get; set; } = "Permissoes";

    /// <summary>
    /// MCP PARAMETER: MenuCssClass | Campo=MenuCssClass | Req=Não | Vazio=Nulo (sem valor) | Mapeamento=CSS do Menu | Descrição=Classes CSS adicionais aplicadas ao nav externo do FSMenu
    /// </summary>
    [Parameter] public string MenuCssClass { get; set; }

    /// <summary>
    /// MCP PARAMETER: ListaCssClass | Campo=ListaCssClass | Req=Não | Vazio=Nulo (sem valor) | Mapeamento=CSS da Lista | Descrição=Classes CSS adicionais aplicadas à lista principal do FSMenu
    /// </summary>
    [Parameter] public string ListaCssClass { get; set; }

    /// <summary>
    /// MCP PARAMETER: ItemCssClass | Campo=ItemCssClass | Req=Não | Vazio=Nulo (sem valor) | Mapeamento=CSS do Item | Descrição=Classes CSS adicionais aplicadas aos itens li do FSMenu
    /// </summary>
    [Parameter] public string ItemCssClass { get; set; }

    /// <summary>
    /// MCP PARAMETER: LinkCssClass | Campo=LinkCssClass | Req=Não | Vazio=Nulo (sem valor) | Mapeamento=CSS do Link | Descrição=Classes CSS adicionais aplicadas aos links do FSMenu
    /// </summary>
    [Parameter] public string LinkCssClass { get; set; }

    /// <summary>
    /// MCP PARAMETER: HabilitarPermissaoPorSessao | Campo=HabilitarPermissaoPorSessao | Req=Não | Vazio=Falso (False) | Mapeamento=Perfil/Permissão por Sessão | Descrição=Avalia requisitos via autorização Core; não habilita leitura de sessão Web Forms. Valores aceitos: True, False
    /// </summary>
    [Description("Avalia requisitos via autorização Core; não habilita leitura de sessão Web Forms.")]
    [Parameter] public bool HabilitarPermissaoPorSessao { get; set; }

    /// <summary>
    /// MCP PARAMETER: ExpandirSomenteCaminhoAtivo | Campo=ExpandirSomenteCaminhoAtivo | Req=Não | Vazio=Falso (False) | Mapeamento=Expandir Somente Caminho Ativo | Descrição=Expande o caminho do item cuja URL corresponde ao ActiveUrl, equivalente ao fluxo ItemPadrao do FSPageActionList. Valores aceitos: True, False
    /// </summary>
    [Parameter] public bool ExpandirSomenteCaminhoAtivo { get; set; }

    /// <summary>
    /// MCP PARAMETER: MostrarQuandoVazio | Campo=MostrarQuandoVazio | Req=Não | Vazio=True | Mapeamento=Mostrar Quando Vazio | Descrição=Renderiza mensagem de menu vazio; caso falso, o componente não ocupa espaço quando não há itens visíveis. Valores aceitos: True, False
    /// </summary>
    [Parameter] public bool MostrarQuandoVazio { get; set; } = true;

    /// <summary>
    /// MCP PARAMETER: TextoVazio | Campo=TextoVazio | Req=Não | Vazio=Nulo (sem valor) | Mapeamento=Texto Vazio | Descrição=Texto exibido quando FSMenu está sem itens visíveis
    /// </summary>
    [Parameter] public string TextoVazio { get; set; }

    /// <summary>Itens efetivamente visíveis após a autorização recursiva em cascata.</summary>
    private IReadOnlyList<FSMenuEntry> _visibleItems = [];

    /// <summary>Controle explícito da alteração manual do estado inicial das pastas.</summary>
    private readonly HashSet<string> _collapsed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys the user opened by hand. With _collapsed, this overrides the initial state computed in
    /// IsCollapsed.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Instâncias visíveis que representam a página ativa na árvore autorizada.</summary>
    private readonly HashSet<FSMenuEntry> _activeItems = new(ReferenceEqualityComparer.Instance);

    /// <summary>Caminho canônico usado na comparação case-insensitive do Core.</summary>
    private string _activePath = string.Empty;

    /// <summary>Passagem de filtragem mais recente; uma passagem anterior ainda pendente é descartada.</summary>
    private int _filterPass;

    [Inject] private IFSLocalizer Localizer { get; set; } = null!;
    [Inject] private IFSAuthorizationEvaluator AuthorizationEvaluator { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

    private string ComponentToken => ResolveComponentToken(ID_Componente);
    private string RootId => ID_Componente > 0 ? $"FSMenu_{ComponentToken}" : EffectiveId + "_FSMenu";
    private string CollapseId => RootId + "_collapse";
    /// <summary>
    /// A blank Titulo falls back to the localized title.
    /// </summary>
    private string ResolvedTitle => !string.IsNullOrWhiteSpace(Titulo) ? Titulo : T("menu.title", "Menu");

    /// <summary>
    /// "lateral" and "side" are accepted aliases. Every unknown value falls back to horizontal.
    /// </summary>
    private string Mode => Orientacao.Trim().ToLowerInvariant() switch
    {
        "vertical" or "lateral" => "vertical",
        "sidebar" or "side" => "sidebar",
        _ => "horizontal"
    };

    private string Breakpoint
    {
        get
        {
            var valor = ExpandirBreakpoint.Trim().ToLowerInvariant();
            // Only Bootstrap breakpoints sm through xxl pass. Anything else becomes "lg", so the
            // value interpolated into class names is always one of five tokens. Example: " XL "
            // gives "xl".
            return valor is "sm" or "md" or "lg" or "xl" or "xxl"
                ? ExpandirBreakpoint.Trim().ToLowerInvariant()
                : "lg";
        }
    }

    /// <summary>
    /// Only "dark", in any case, selects the dark navbar. Any other Tema gives the light variant.
    /// </summary>
    private string HorizontalRootClass => $"fs-menu fs-menu-horizontal navbar navbar-expand-{Breakpoint} {(Tema.Equals("dark", StringComparison.OrdinalIgnoreCase) ? "navbar-dark bg-dark" : "navbar-light bg-body border")}" + Css(MenuCssClass);
    private string HorizontalListClass => $"navbar-nav me-auto mb-2 mb-{Breakpoint}-0" + Css(ListaCssClass);
    private string VerticalRootClass => "fs-menu " + (Mode == "sidebar" ? "fs-menu-sidebar" : "fs-menu-vertical") + Css(MenuCssClass);
    private string VerticalListClass => "nav flex-column fs-menu-list" + Css(ListaCssClass);

    /// <summary>
    /// Remove atributos controlados pelos parâmetros tipados antes do splat.
    /// </summary>
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes => AdditionalAttributes?
        .Where(attribute => attribute.Key is not ("id" or "class" or "aria-label"))
        .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When nothing is visible and MostrarQuandoVazio is false, the component emits no markup
        // at all.
        if (Hidden || (_visibleItems.Count == 0 && !MostrarQuandoVazio))
        {
            return;
        }

        // Each layout branch uses its own range of fixed sequence numbers, which Blazor's diffing
        // relies on being stable for each element position.
        if (Mode == "horizontal")
        {
            builder.OpenElement(0, "nav");
            builder.AddAttribute(1, "id", RootId); builder.AddAttribute(2, "class", HorizontalRootClass); builder.AddAttribute(3, "aria-label", ResolvedTitle);
            builder.AddMultipleAttributes(4, SafeAdditionalAttributes);
            builder.OpenElement(6, "div"); builder.AddAttribute(7, "class", ContainerFluid ? "container-fluid" : "container");
            if (MostrarTitulo)
            {
                builder.OpenElement(9, "a"); builder.AddAttribute(10, "class", "navbar-brand d-inline-flex align-items-center gap-2"); builder.AddAttribute(11, "href", SafeUrl(UrlTitulo));
                builder.AddContent(13, Icon(IconeTitulo));
                builder.OpenElement(14, "span"); builder.AddContent(16, ResolvedTitle); builder.CloseElement();
                builder.CloseElement();
            }
            if (MostrarToggleMobile)
            {
                builder.OpenElement(17, "button"); builder.AddAttribute(18, "class", "navbar-toggler"); builder.AddAttribute(19, "type", "button");
                // The target must equal the id given to the collapse div below, or the toggler
                // opens nothing.
                builder.AddAttribute(20, "data-bs-toggle", "collapse"); builder.AddAttribute(21, "data-bs-target", "#" + CollapseId);
                builder.AddAttribute(22, "aria-controls", CollapseId); builder.AddAttribute(23, "aria-expanded", "false");
                builder.AddAttribute(24, "aria-label", T("common.open", "Abrir") + " " + ResolvedTitle);
                builder.AddMarkupContent(26, "<span class=\"navbar-toggler-icon\"></span>");
                builder.CloseElement();
            }
            builder.OpenElement(27, "div"); builder.AddAttribute(28, "class", "collapse navbar-collapse"); builder.AddAttribute(29, "id", CollapseId);
            builder.OpenElement(31, "ul"); builder.AddAttribute(32, "class", HorizontalListClass);
            // The empty placeholder keeps the list markup when MostrarQuandoVazio is true and
            // nothing is visible.
            if (_visibleItems.Count == 0) builder.AddContent(34, EmptyItem(true));
            else foreach (var entry in _visibleItems) builder.AddContent(35, HorizontalItem(entry, 0));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(36, "nav");
        builder.AddAttribute(37, "id", RootId); builder.AddAttribute(38, "class", VerticalRootClass); builder.AddAttribute(39, "aria-label", ResolvedTitle);
        builder.AddMultipleAttributes(40, SafeAdditionalAttributes);
        if (MostrarTitulo)
        {
            builder.OpenElement(42, "a"); builder.AddAttribute(43, "class", "fs-menu-title d-flex align-items-center gap-2"); builder.AddAttribute(44, "href", SafeUrl(UrlTitulo));
            builder.AddContent(46, Icon(IconeTitulo));
            builder.OpenElement(47, "span"); builder.AddContent(49, ResolvedTitle); builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(50, "ul"); builder.AddAttribute(51, "class", VerticalListClass);
        if (_visibleItems.Count == 0) builder.AddContent(53, EmptyItem(false));
        else foreach (var entry in _visibleItems) builder.AddContent(54, VerticalItem(entry, 0));
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Each parameter change bumps the pass counter. If another pass starts while this one
        // awaits authentication or authorization, this one sees a different counter and its result
        // is dropped, so only the newest pass sets _visibleItems.
        var pass = ++_filterPass;
        var state = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        if (pass != _filterPass) return;
        _activeItems.Clear();
        _activePath = NormalizePath(ActiveUrl);
        var visible = await FilterAsync(Itens, state.User, new HashSet<FSMenuEntry>(ReferenceEqualityComparer.Instance));
        if (pass == _filterPass) _visibleItems = visible;
    }

    private async Task<IReadOnlyList<FSMenuEntry>> FilterAsync(IReadOnlyList<FSMenuEntry> entries, ClaimsPrincipal? user, HashSet<FSMenuEntry> ancestors)
    {
        var result = new List<FSMenuEntry>();
        foreach (var item in entries)
        {
            // Ancestors are compared by reference and cover only the current branch. An entry that
            // reappears among its own descendants is skipped, which cuts cycles. The same instance
            // may still appear under different siblings because it is removed again after its
            // subtree.
            if (ancestors.Contains(item))
            {
                continue;
            }

            // Typed lists and legacy delimited strings are combined here. Merge returns null when
            // both are empty, so HasRequirements sees no requirement.
            var roles = Merge(item.Roles, item.PerfisPermitidos);
            var permissions = Merge(item.Permissions, item.PermissoesPermitidas);
            var request = new FSAuthorizationRequest(item.Policy, roles, permissions);
            // With HabilitarPermissaoPorSessao false, items that have no policy, roles or
            // permissions are shown without calling the evaluator. With it true, every item goes
            // through the evaluator. A denied item is skipped before recursion, so its whole
            // subtree disappears with it.
            var requires = HabilitarPermissaoPorSessao || HasRequirements(request);
            if (requires && !await AuthorizationEvaluator.AuthorizeAsync(user, request))
            {
                continue;
            }

            ancestors.Add(item);
            // A visible item's Children is never null after filtering. A parent whose children
            // were all denied stays visible with an empty list and renders as a plain link.
            var children = item.Children is { Count: > 0 }
                ? await FilterAsync(item.Children, user, ancestors)
                : Array.Empty<FSMenuEntry>();
            ancestors.Remove(item);
            // The record copy, not the original entry, is what gets stored and rendered. Because
            // _activeItems compares by reference, the copy must be the instance added there or
            // IsActive would never match while rendering.
            var visibleItem = item with { Children = children };
            // Children are filtered before this check, so any active descendant is already in
            // _activeItems. That marks the whole ancestor chain active. The length check stops
            // items with an empty, blank or "#" URL from matching when ActiveUrl is empty, since
            // both normalize to an empty string.
            if (item.Active || (_activePath.Length > 0
                && string.Equals(_activePath, NormalizePath(item.Url), StringComparison.OrdinalIgnoreCase))
                || children.Any(IsActive))
            {
                _activeItems.Add(visibleItem);
            }

            result.Add(visibleItem);
        }
        return result;
    }

    private static bool UrlMatches(string? active, string url)
    {
        var current = NormalizePath(active);
        return current is { Length: > 0 } && string.Equals(current, NormalizePath(url), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Remove fragmento, consulta, base da origem e barras inicial e final sem exigir resposta HTTP.
    /// </summary>
    private static string NormalizePath(string? value)
    {
        // Blank input and a bare "#" normalize to an empty string, which never counts as an active
        // match.
        if (string.IsNullOrWhiteSpace(value) || value == "#")
        {
            return string.Empty;
        }

        var raw = value.Trim();
        // Absolute URLs are reduced to their path. Values starting with '/' skip Uri parsing, so
        // they are compared as site paths. Values that are neither, like "App/Page", pass through
        // unchanged.
        if (!raw.StartsWith('/') && Uri.TryCreate(raw, UriKind.Absolute, out var absolute))
        {
            raw = absolute.AbsolutePath;
        }

        var marker = raw.IndexOfAny(['?', '#']);
        if (marker >= 0)
        {
            raw = raw[..marker];
        }

        return raw.Replace('\\', '/').Trim('/').ToLowerInvariant();
    }

    private static string SafeUrl(string value)
    {
        // URLs that FSHtmlSecurity.IsSafeUrl rejects, and blank URLs, both become "#".
        if (!FSHtmlSecurity.IsSafeUrl(value, "href", false)) return "#";
        return string.IsNullOrWhiteSpace(value) ? "#" : value;
    }

    private static string? SafeTarget(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        // Only the four named browsing contexts are kept, lower-cased. Any other value, including
        // a frame name, yields no target attribute.
        return normalized is "_blank" or "_self" or "_parent" or "_top" ? value!.Trim().ToLowerInvariant() : null;
    }

    /// <summary>
    /// The bare prefix "data-" also passes, since the remainder is empty.
    /// </summary>
    private static bool SafeDataName(string value) => value.StartsWith("data-", StringComparison.OrdinalIgnoreCase)
        && value.Skip(5).All(character => char.IsLetterOrDigit(character) || character is '-' or '_');

    /// <summary>
    /// Preserva o contrato Core, aceitando também nomes equivalentes do V7.
    /// </summary>
    private static IReadOnlyList<string>? Merge(IReadOnlyList<string>? values, string? raw)
    {
        // Splits on ';', ',' and '|', trims, drops empties and keeps the first spelling of
        // case-insensitive duplicates. Example: ["Admin"] with "admin; Gestor,|" gives ["Admin",
        // "Gestor"].
        var merged = (values ?? [])
            .Concat((raw ?? string.Empty).Split([';', ',', '|'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return merged.Length == 0 ? null : merged;
    }

    private static bool HasRequirements(FSAuthorizationRequest request)
        => !string.IsNullOrWhiteSpace(request.Policy) || request.Roles?.Count > 0 || request.Permissions?.Count > 0;

    /// <summary>
    /// Blank values add nothing. Others are trimmed and prefixed with one space for appending.
    /// Example: "  x " gives " x".
    /// </summary>
    private static string Css(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : " " + value.Trim();

    /// <summary>
    /// Falls back to a path built from parent key, level and text. Example: top-level "Cadastros"
    /// gives "/0_Cadastros", and its child "Clientes" gives "/0_Cadastros/1_Clientes". Siblings
    /// with the same text and no IDItem share one key, so they share expand state.
    /// </summary>
    private static string ItemKey(FSMenuEntry item, int level, string parent)
        => !string.IsNullOrWhiteSpace(item.IDItem) ? item.IDItem! : $"{parent}/{level}_{item.Text}";

    private RenderFragment HorizontalItem(FSMenuEntry item, int level) => builder =>
    {
        if (item.Divisor)
        {
            builder.AddMarkupContent(0, "<li><hr class=\"dropdown-divider\"></li>");
            return;
        }
        if (item.Cabecalho)
        {
            builder.OpenElement(1, "li");
            builder.OpenElement(2, "h6"); builder.AddAttribute(3, "class", "dropdown-header"); builder.AddContent(4, item.Text);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        var children = item.Children ?? Array.Empty<FSMenuEntry>();
        var active = IsActive(item);
        // Example: a top-level active item with children gets "nav-item dropdown active". A nested
        // one gets "dropdown-item-wrapper dropdown-submenu active".
        var wrapper = $"{(level == 0 ? "nav-item" : "dropdown-item-wrapper")}{(children.Count > 0 ? (level == 0 ? " dropdown" : " dropdown-submenu") : string.Empty)}{(active ? " active" : string.Empty)}{Css(item.CssClass)}{Css(ItemCssClass)}";
        builder.OpenElement(5, "li"); builder.AddAttribute(6, "class", wrapper);
        builder.AddContent(7, Link(item, level == 0 ? "nav-link" : "dropdown-item", children.Count > 0, active));
        if (children.Count > 0)
        {
            builder.OpenElement(8, "ul"); builder.AddAttribute(9, "class", DropdownCssClass);
            foreach (var child in children) builder.AddContent(10, HorizontalItem(child, level + 1));
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private RenderFragment VerticalItem(FSMenuEntry item, int level, string parent = "") => builder =>
    {
        if (item.Divisor)
        {
            builder.AddMarkupContent(0, "<li class=\"fs-menu-divider\"></li>");
            return;
        }
        if (item.Cabecalho)
        {
            builder.OpenElement(1, "li"); builder.AddAttribute(2, "class", "fs-menu-header"); builder.AddContent(3, item.Text); builder.CloseElement();
            return;
        }

        var children = item.Children ?? Array.Empty<FSMenuEntry>();
        var active = IsActive(item);
        var key = ItemKey(item, level, parent);
        builder.OpenElement(4, "li"); builder.AddAttribute(5, "class", "nav-item fs-menu-item" + (active ? " active" : string.Empty) + Css(item.CssClass) + Css(ItemCssClass));
        builder.AddContent(6, Link(item, "nav-link", children.Count > 0, active, key));
        if (children.Count > 0)
        {
            builder.OpenElement(7, "button"); builder.AddAttribute(8, "type", "button"); builder.AddAttribute(9, "class", "btn btn-sm btn-link fs-menu-expand");
            builder.AddAttribute(10, "aria-expanded", (!IsCollapsed(item, key)).ToString().ToLowerInvariant());
            builder.AddAttribute(11, "aria-label", T("menu.toggle", "Expandir/recolher"));
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, () => Toggle(key, IsCollapsed(item, key))));
            builder.AddMarkupContent(13, "<i class=\"bi bi-chevron-right fs-menu-chevron\" aria-hidden=\"true\"></i>");
            builder.CloseElement();
            builder.OpenElement(14, "ul"); builder.AddAttribute(15, "class", "nav flex-column fs-menu-children");
            // Collapsed children are still rendered, only hidden. Toggling therefore does not
            // rebuild the authorization result.
            if (IsCollapsed(item, key)) builder.AddAttribute(16, "hidden", true);
            foreach (var child in children) builder.AddContent(17, VerticalItem(child, level + 1, key));
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private RenderFragment Link(FSMenuEntry item, string baseClass, bool hasChildren, bool active, string? key = null) => builder =>
    {
        var disabled = item.Disabled;
        // In vertical and sidebar modes, an enabled parent with no real URL renders as a button
        // that toggles its folder instead of navigating. Horizontal parents rely on the Bootstrap
        // dropdown toggle instead.
        var canToggle = hasChildren && Mode != "horizontal" && !disabled && (string.IsNullOrWhiteSpace(item.Url) || item.Url.Trim() == "#") && key != null;
        builder.OpenElement(0, canToggle ? "button" : "a");
        builder.AddAttribute(1, "class", $"{baseClass} d-flex align-items-center gap-2{(hasChildren && Mode == "horizontal" ? " dropdown-toggle" : string.Empty)}{(active ? " active" : string.Empty)}{(disabled ? " disabled" : string.Empty)}{Css(LinkCssClass)}{Css(item.LinkCssClass)}");
        if (canToggle) builder.AddAttribute(2, "type", "button");
        else builder.AddAttribute(2, "href", disabled || (hasChildren && string.IsNullOrWhiteSpace(item.Url)) ? "#" : SafeUrl(item.Url));
        if (hasChildren && Mode == "horizontal")
        {
            builder.AddAttribute(3, "role", "button"); builder.AddAttribute(4, "data-bs-toggle", "dropdown"); builder.AddAttribute(5, "aria-expanded", "false");
        }
        // Same condition as canToggle, so these attributes only land on the toggle button.
        if (hasChildren && Mode != "horizontal" && !disabled && (string.IsNullOrWhiteSpace(item.Url) || item.Url.Trim() == "#") && key != null)
        {
            builder.AddAttribute(30, "role", "button");
            builder.AddAttribute(31, "aria-expanded", (!IsCollapsed(item, key)).ToString().ToLowerInvariant());
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create(this, () => Toggle(key, IsCollapsed(item, key))));
            builder.AddEventPreventDefaultAttribute(33, "onclick", true);
        }
        if (active) builder.AddAttribute(6, "aria-current", "page");
        // The link is removed from the tab order and flagged disabled for assistive technology.
        if (disabled) { builder.AddAttribute(7, "tabindex", "-1"); builder.AddAttribute(8, "aria-disabled", "true"); builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => { })); }
        var target = SafeTarget(item.Target);
        if (target != null) builder.AddAttribute(10, "target", target);
        // A new tab opened with _blank gets no opener reference and no referrer.
        if (target == "_blank") builder.AddAttribute(11, "rel", "noopener noreferrer");
        if (!string.IsNullOrWhiteSpace(item.Tooltip)) builder.AddAttribute(12, "title", item.Tooltip);
        // Only keys of the form "data-" followed by letters, digits, '-' or '_' are emitted.
        // "data-id" is kept, while "onclick" or "data-x y" are dropped.
        if (item.DataAttributes != null) foreach (var attr in item.DataAttributes.Where(attribute => SafeDataName(attribute.Key))) builder.AddAttribute(13, attr.Key, attr.Value);
        if (!string.IsNullOrWhiteSpace(item.Icon)) builder.AddContent(14, Icon(item.Icon));
        builder.OpenElement(15, "span"); builder.AddAttribute(16, "class", "fs-menu-text flex-grow-1"); builder.AddContent(17, item.Text); builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(item.Badge)) { builder.OpenElement(18, "span"); builder.AddAttribute(19, "class", "badge text-bg-secondary ms-auto"); builder.AddContent(20, item.Badge); builder.CloseElement(); }
        builder.CloseElement();
    };

    private RenderFragment Icon(string? css) => builder =>
    {
        if (!string.IsNullOrWhiteSpace(css))
        {
            builder.OpenElement(0, "i"); builder.AddAttribute(1, "class", css); builder.AddAttribute(2, "aria-hidden", "true"); builder.CloseElement();
        }
    };

    private RenderFragment EmptyItem(bool horizontal) => builder =>
    {
        builder.OpenElement(0, "li"); builder.AddAttribute(1, "class", horizontal ? "nav-item" : "nav-item fs-menu-item");
        builder.OpenElement(2, "span"); builder.AddAttribute(3, "class", "nav-link disabled"); builder.AddContent(4, string.IsNullOrWhiteSpace(TextoVazio) ? T("common.no_records", "Nenhum item disponível.") : TextoVazio);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Moves the key between the two sets so they never both hold it. The flag is the state read at
    /// click time.
    /// </summary>
    private void Toggle(string key, bool collapsed)
    {
        if (collapsed) { _collapsed.Remove(key); _expanded.Add(key); }
        else { _expanded.Remove(key); _collapsed.Add(key); }
    }

    /// <summary>
    /// An explicit user choice always wins. Without one, folders start expanded unless
    /// ExpandirSomenteCaminhoAtivo is set, in which case only the active path starts expanded.
    /// </summary>
    private bool IsCollapsed(FSMenuEntry item, string key)
        => _collapsed.Contains(key) || (!_expanded.Contains(key) && ExpandirSomenteCaminhoAtivo && !IsActive(item));
    private bool IsActive(FSMenuEntry item) => _activeItems.Contains(item);
    private string T(string key, string fallback) => Localizer.Get(key, fallback);
}
