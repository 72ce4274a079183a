/*
 * Renders a tab strip and its panes from a list of tab definitions, keeping one enabled tab marked
 * active and reporting clicks back to the parent. The active key is worked out by ActiveKey on
 * each read from the bound AbaAtiva, then per-item flags, then the first enabled item.
 * BuildRenderTree uses that key to mark both the nav buttons and the panes, and can also write it
 * into a hidden form field. Each render is followed by a script call keyed by the root id, and
 * disposal makes a matching cleanup call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MIVEMEX.Core.Models;

namespace MIVEMEX.Core.Components;

public class FSTab : FSComponentBase, IAsyncDisposable
{
    private const string ScopeAttribute = "b-b0bpkpmxh5";
    /// <summary>
    /// Filtered out of the caller's extra attributes so they cannot replace the root element's own
    /// id and composed class.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase) { "id", "class" };

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter] public IReadOnlyList<FSTabDefinition> Itens { get; set; } = System.Array.Empty<FSTabDefinition>();
    [Parameter] public string? AbaAtiva { get; set; }
    [Parameter] public EventCallback<string?> AbaAtivaChanged { get; set; }
    [Parameter] public string ClasseContainer { get; set; } = "border rounded bg-white";
    [Parameter] public string ClasseNav { get; set; } = "nav";
    [Parameter] public string ClasseConteudo { get; set; } = "tab-content p-3";
    [Parameter] public bool UsarFade { get; set; } = true;
    [Parameter] public bool PreservarAbaNoPostback { get; set; } = true;

    private string RootId => EffectiveId;
    private string NavId => RootId + "_Nav";
    private string ContentId => RootId + "_Content";

    /// <summary>
    /// Tried in three passes: an enabled item whose key matches the trimmed AbaAtiva, ignoring
    /// case; then the first enabled item flagged Active; then the first enabled item. It is null
    /// when the list is empty or every item is disabled. For example, with AbaAtiva "dados " and an
    /// enabled item keyed "Dados", "Dados" is returned.
    /// </summary>
    private string? ActiveKey
    {
        get
        {
            for (var i = 0; i < Itens.Count; i++)
            {
                var item = Itens[i];
                if (item.Disabled)
                    continue;

                var key = ResolveItemKey(item, i);

                if (string.Equals(key, AbaAtiva?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return key;
            }

            for (var i = 0; i < Itens.Count; i++)
                if (Itens[i].Active && !Itens[i].Disabled)
                    return ResolveItemKey(Itens[i], i);

            for (var i = 0; i < Itens.Count; i++)
                if (!Itens[i].Disabled)
                    return ResolveItemKey(Itens[i], i);

            return null;
        }
    }

    /// <summary>
    /// Null when there are no extra attributes; otherwise a case-insensitive copy without id and
    /// class.
    /// </summary>
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes => AdditionalAttributes?.Where(attribute => !ReservedAttributes.Contains(attribute.Key)).ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Hidden)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", RootId);
        builder.AddAttribute(2, "class", "fs-tab-container " + ClasseContainer);
        builder.AddMultipleAttributes(3, SafeAdditionalAttributes);
        builder.AddAttribute(4, ScopeAttribute);

        builder.OpenElement(5, "ul");
        builder.AddAttribute(6, "id", NavId);
        builder.AddAttribute(7, "class", "fs-tab-nav " + ClasseNav);
        builder.AddAttribute(8, "role", "tablist");
        builder.AddAttribute(9, ScopeAttribute);

        for (var i = 0; i < Itens.Count; i++)
        {
            var item = Itens[i];
            // Per-iteration copy captured by the click lambda below. The loop's i is shared by
            // every iteration, so capturing it would give Itens.Count by the time a click runs.
            var itemIndex = i;
            var key = ResolveItemKey(item, itemIndex);
            var paneId = ResolvePaneId(key, itemIndex);
            var active = string.Equals(key, ActiveKey, StringComparison.OrdinalIgnoreCase);

            builder.OpenElement(10, "li");
            builder.AddAttribute(11, "class", "nav-item");
            builder.AddAttribute(12, "role", "presentation");
            builder.AddAttribute(13, ScopeAttribute);

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "id", paneId + "_Tab");
            builder.AddAttribute(16, "type", "button");
            // A null in the concatenation becomes empty text, so inactive tabs keep only extra
            // spaces in the class list.
            builder.AddAttribute(17, "class", "nav-link fs-tab-button " + (active ? "active" : null) + " " + item.TabCssClass + " btn btn-sm");
            // Markup follows Bootstrap's tab pattern, pointing each button at its pane by the pane
            // id.
            builder.AddAttribute(18, "data-bs-toggle", "tab");
            builder.AddAttribute(19, "data-bs-target", "#" + paneId);
            builder.AddAttribute(20, "data-fs-tab-key", key);
            builder.AddAttribute(21, "role", "tab");
            builder.AddAttribute(22, "aria-controls", paneId);
            builder.AddAttribute(23, "aria-selected", active.ToString().ToLowerInvariant());
            // Only the active tab is in the keyboard tab order; the others get -1.
            builder.AddAttribute(24, "tabindex", active ? 0 : -1);
            // Blazor writes a boolean attribute only when it is true, so enabled buttons carry no
            // disabled attribute.
            builder.AddAttribute(25, "disabled", item.Disabled);
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateAsync(item, itemIndex)));
            builder.AddAttribute(27, ScopeAttribute);

            if (!string.IsNullOrWhiteSpace(item.Icon))
            {
                builder.OpenElement(28, "i");
                builder.AddAttribute(29, "class", item.Icon + " me-1");
                builder.AddAttribute(30, "aria-hidden", "true");
                builder.AddAttribute(31, ScopeAttribute);
                builder.CloseElement();
            }

            builder.AddContent(32, ResolveTitle(item, key));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n        ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "id", ContentId);
        builder.AddAttribute(36, "class", ClasseConteudo);
        builder.AddAttribute(37, ScopeAttribute);

        for (var i = 0; i < Itens.Count; i++)
        {
            var item = Itens[i];
            var key = ResolveItemKey(item, i);
            var paneId = ResolvePaneId(key, i);
            var active = string.Equals(key, ActiveKey, StringComparison.OrdinalIgnoreCase);

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "id", paneId);
            builder.AddAttribute(40, "class", ResolvePaneCssClass(item, active));
            builder.AddAttribute(41, "role", "tabpanel");
            builder.AddAttribute(42, "aria-labelledby", paneId + "_Tab");
            builder.AddAttribute(43, ScopeAttribute);
            builder.AddContent(44, item.Content);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // A form post then carries the active key under RootId + "_Active". When ActiveKey is
        // null, Blazor leaves the value attribute out.
        if (PreservarAbaNoPostback)
        {
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "type", "hidden");
            builder.AddAttribute(47, "name", RootId + "_Active");
            builder.AddAttribute(48, "id", RootId + "_Active");
            builder.AddAttribute(49, "value", ActiveKey);
            builder.AddAttribute(50, ScopeAttribute);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs after every render, not only the first, so the script call repeats on each re-render
    /// while the component is visible.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!Hidden)
            await JS.InvokeVoidAsync("MIVEMEX_Core.tabInitialize", RootId);
    }

    /// <summary>
    /// The two swallowed exceptions cover cases where the script call can no longer run, such as a
    /// lost connection or interop that is not yet available. Disposal then ends quietly.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("MIVEMEX_Core.tabDispose", RootId);
        }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Disabled items are ignored even if a click gets through. The local value is set before the
    /// parent is notified, so the component shows the new tab even when nothing is bound to
    /// AbaAtivaChanged.
    /// </summary>
    private async Task ActivateAsync(FSTabDefinition item, int index)
    {
        if (item.Disabled)
            return;

        AbaAtiva = ResolveItemKey(item, index);
        await AbaAtivaChanged.InvokeAsync(AbaAtiva);
    }

    /// <summary>
    /// A blank key falls back to the position, so the third item without a key becomes "tab2".
    /// Other keys are trimmed.
    /// </summary>
    private static string ResolveItemKey(FSTabDefinition item, int index) => string.IsNullOrWhiteSpace(item.Key) ? $"tab{index}" : item.Key.Trim();
    private static string ResolveTitle(FSTabDefinition item, string key) => string.IsNullOrWhiteSpace(item.Title) ? key : item.Title!;
    /// <summary>
    /// Characters outside letters, digits, underscore and hyphen become underscores, and the index
    /// is appended. With root "abas", key "Dados Gerais" and index 1 this gives
    /// "abas_Pane_Dados_Gerais_1". The index keeps ids distinct when keys repeat or sanitize alike,
    /// as "a b" and "a.b" do.
    /// </summary>
    private string ResolvePaneId(string key, int index) => $"{RootId}_Pane_{System.Text.RegularExpressions.Regex.Replace(key, "[^A-Za-z0-9_-]", "_")}_{index}";
    /// <summary>
    /// With fading on, an active pane and PanelCssClass "x", the result is "tab-pane fade show
    /// active x".
    /// </summary>
    private string ResolvePaneCssClass(FSTabDefinition item, bool active) => "tab-pane" + (UsarFade ? " fade" : string.Empty) + (active ? " show active" : string.Empty) + (string.IsNullOrWhiteSpace(item.PanelCssClass) ? string.Empty : " " + item.PanelCssClass);
}
