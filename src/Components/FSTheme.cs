using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Linq;
using System.Collections.Generic;
using MIVEMEX.Core.Security;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Injeta variáveis CSS escopadas e substitui as cores principais nos itens nativos do Bootstrap.
/// O objetivo é aplicar a arte visual de uma vez, sem alterar IDs, bindings, validações ou campos.
/// </summary>
public class FSTheme : FSComponentBase
{
    [Parameter] public string? FonteBase { get; set; }
    [Parameter] public string EscopoCss { get; set; } = ":root";
    [Parameter] public string CorPrimaria { get; set; } = "#0d6efd";
    [Parameter] public string CorSucesso { get; set; } = "#198754";
    [Parameter] public string CorPerigo { get; set; } = "#dc3545";
    [Parameter] public string CorAlerta { get; set; } = "#ffc107";
    [Parameter] public string CorInfo { get; set; } = "#0dcaf0";
    [Parameter] public string CorTexto { get; set; } = "#212529";
    [Parameter] public string CorTextoSecundario { get; set; } = "#6c757d";
    [Parameter] public string CorBorda { get; set; } = "#dee2e6";
    [Parameter] public string CorFundoComponente { get; set; } = "#ffffff";
    [Parameter] public string CorFundoSuave { get; set; } = "#f8f9fa";
    [Parameter] public string RaioBorda { get; set; } = "8px";
    [Parameter] public string Sombra { get; set; } = "0 1px 2px rgba(0,0,0,.04)";
    [Parameter] public bool AplicarBootstrap { get; set; } = true;
    [Parameter] public bool AplicarComponentesFS { get; set; } = true;
    [Parameter][System.ComponentModel.Description("Densidade do escopo: padrao preserva o host; compacta ou confortavel ajusta campos, Grid, Wizard e editor sem alterar dados.")] public string Densidade { get; set; } = "padrao";
    [Parameter] public string? CssExtra { get; set; }
    [Parameter][System.ComponentModel.Description("Paleta personalizada preserva as cores informadas; clara, escura, contraste-claro ou contraste-escuro aplica uma paleta pronta ao escopo.")] public string Paleta { get; set; } = "personalizada";

    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase) { "data-fs-theme" };
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes => AdditionalAttributes?.Where(attribute => !ReservedAttributes.Contains(attribute.Key)).ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Hidden)
        {
            builder.OpenElement(0, "style");
            builder.AddAttribute(1, "data-fs-theme", "true");
            builder.AddMultipleAttributes(2, SafeAdditionalAttributes);
            builder.AddContent(3, (MarkupString)ThemeCss);
            builder.CloseElement();
        }
    }

    private string ThemeCss
    {
        get
        {
            // O atributo data-fs-theme fica somente no elemento style.
            // Não emitir outro seletor [data-fs-theme] no CSS.
            var scope = FSCssSecurity.Scope(EscopoCss);
            var fontFamily = FSCssSecurity.FontFamily(FonteBase, "");
            var variables = $"{scope}{{--fs-primary:{FSCssSecurity.Color(CorPrimaria,"#0d6efd")};--fs-success:{FSCssSecurity.Color(CorSucesso,"#198754")};--fs-danger:{FSCssSecurity.Color(CorPerigo,"#dc3545")};--fs-warning:{FSCssSecurity.Color(CorAlerta,"#ffc107")};--fs-info:{FSCssSecurity.Color(CorInfo,"#0dcaf0")};--fs-text:{FSCssSecurity.Color(CorTexto,"#212529")};--fs-muted:{FSCssSecurity.Color(CorTextoSecundario,"#6c757d")};--fs-border:{FSCssSecurity.Color(CorBorda,"#dee2e6")};--fs-surface:{FSCssSecurity.Color(CorFundoComponente,"#ffffff")};--fs-soft:{FSCssSecurity.Color(CorFundoSuave,"#f8f9fa")};--fs-radius:{FSCssSecurity.Length(RaioBorda,"8px")};--fs-shadow:{FSCssSecurity.Shadow(Sombra,"none")};{(fontFamily.Length > 0 ? "--fs-font:" + fontFamily + ";font-family:var(--fs-font);" : "")}}}";

            // Sobrescritas mínimas dos aliases primários: Bootstrap e os componentes FS compartilham a marca sem alterar o layout.
            var bootstrap = AplicarBootstrap ? $"{scope} .btn-primary{{--bs-btn-bg:var(--fs-primary);--bs-btn-border-color:var(--fs-primary);--bs-btn-hover-bg:var(--fs-primary);--bs-btn-hover-border-color:var(--fs-primary);--bs-btn-active-bg:var(--fs-primary);--bs-btn-active-border-color:var(--fs-primary);--bs-btn-disabled-bg:var(--fs-primary);--bs-btn-disabled-border-color:var(--fs-primary)}}{scope} .btn-success{{--bs-btn-bg:var(--fs-success);--bs-btn-border-color:var(--fs-success);--bs-btn-hover-bg:var(--fs-success);--bs-btn-hover-border-color:var(--fs-success);--bs-btn-active-bg:var(--fs-success);--bs-btn-active-border-color:var(--fs-success)}}{scope} .btn-danger{{--bs-btn-bg:var(--fs-danger);--bs-btn-border-color:var(--fs-danger);--bs-btn-hover-bg:var(--fs-danger);--bs-btn-hover-border-color:var(--fs-danger);--bs-btn-active-bg:var(--fs-danger);--bs-btn-active-border-color:var(--fs-danger)}}{scope} .form-control:focus,{scope} .form-select:focus{{border-color:var(--fs-primary);box-shadow:0 0 0 .2rem rgba(13,110,253,.2);box-shadow:0 0 0 .2rem color-mix(in srgb,var(--fs-primary) 25%,transparent)}}{scope} .card,{scope} .modal-content{{border-radius:var(--fs-radius)}}{scope} .text-secondary{{color:var(--fs-muted)!important}}" : string.Empty;

            // Regras não sobrescritas pelo Bootstrap usam tokens FS como fallback confiável.
            var components = AplicarComponentesFS ? $"{scope} .fs-kanban__column,{scope} .fs-wizard,{scope} .fs-signature-pad__surface,{scope} .fs-qrcode__image-wrap{{border-color:var(--fs-border);border-radius:var(--fs-radius);background:var(--fs-surface)}}{scope} .fs-kanban__card{{border-color:var(--fs-border);border-radius:var(--fs-radius);box-shadow:var(--fs-shadow)}}{scope} .fs-wizard__progress span{{background:var(--fs-primary)}}{scope} .fs-wizard__step.is-active{{color:var(--fs-primary);box-shadow:inset 0 -3px 0 var(--fs-primary)}}{scope} .fs-timeline__list:before{{background:var(--fs-border)}}" : string.Empty;
            var fields = AplicarBootstrap ? $"{scope} .form-control,{scope} .form-select{{--bs-border-radius:var(--fs-radius);border-color:var(--fs-border);background-color:var(--fs-surface);color:var(--fs-text)}}{scope} .btn{{--bs-btn-border-radius:var(--fs-radius)}}" : string.Empty;
            return variables + bootstrap + components + fields + PaletteCss(scope) + DensityCss(scope) + FSCssSecurity.StyleSheet(CssExtra, scope);
        }
    }

    private string DensityCss(string scope)
    {
        bool compact = Densidade?.Trim().ToLowerInvariant() is "compacta" or "compact";
        bool comfortable = Densidade?.Trim().ToLowerInvariant() is "confortavel" or "comfortable";
        if (!compact && !comfortable) return string.Empty;
        var height = compact ? "32px" : "44px"; var padding = compact ? ".25rem" : ".65rem";
        return $"{scope}{{--fs-density-height:{height};--fs-density-padding:{padding}!important}}{scope} .fs-component-field>.row{{row-gap:{padding}}}{scope} .fs-component-field .form-control:not(textarea):not([type=color]),{scope} .fs-component-field .form-select,{scope} .fs-grid-toolbar .btn,{scope} .fs-wizard__footer .btn{{min-height:{height}!important;padding-block:{padding}!important}}{scope} .fs-grid-table>tbody>tr>td,{scope} .fs-grid-card,{scope} .fs-wizard__body{{padding:{padding}!important}}{scope} .fs-html-ribbon-btn{{min-height:{height};padding:{padding}!important}}";
    }

    private string PaletteCss(string scope)
    {
        var normalized = Paleta?.Trim().ToLowerInvariant();
        if (normalized is not ("clara" or "light" or "escura" or "dark" or "contraste-claro" or "contraste-escuro")) return string.Empty;
        bool dark = normalized is "escura" or "dark" or "contraste-escuro";
        bool high = normalized is "contraste-claro" or "contraste-escuro";
        string surface = high ? dark ? "#000000" : "#ffffff" : dark ? "#212529" : "#ffffff";
        string soft = high ? dark ? "#141414" : "#f5f5f5" : dark ? "#2b3035" : "#f8f9fa";
        string text = high ? dark ? "#ffffff" : "#000000" : dark ? "#e9ecef" : "#212529";
        string muted = high ? dark ? "#e5e5e5" : "#333333" : dark ? "#adb5bd" : "#6c757d";
        string border = high ? text : dark ? "#495057" : "#dee2e6";
        string primary = high ? "#003a8c" : "#0d6efd";
        string success = high ? "#005a30" : "#198754";
        string danger = high ? "#a00018" : "#dc3545";
        string link = dark ? "#80bfff" : "#003a8c";
        string host = dark ? "dark" : "light";
        string harmonizeHost = scope == ":root" ? "html:not(.mivemex-high-contrast)" : "html:not(.mivemex-high-contrast) " + scope;
        return $"{scope}{{--fs-primary:{primary};--fs-success:{success};--fs-danger:{danger};--fs-text:{text};--fs-muted:{muted};--fs-border:{border};--fs-surface:{surface};--fs-soft:{soft};--bs-body-color:{text};--bs-body-bg:{surface};--bs-border-color:{border};--bs-secondary-color:{muted};--bs-tertiary-bg:{soft};color-scheme:{host}}}" +
            // Bootstrap/FS usam variáveis locais nos tokens class primary, success, danger e outline;
            // o escopo do tema precisa ser mais específico para a troca visual ser efetiva.
            $"{harmonizeHost},{harmonizeHost} body{{color:var(--fs-text);background:var(--fs-surface)}}" +
            $"{harmonizeHost} .card,{harmonizeHost} .modal-content,{harmonizeHost} .fs-wizard__step,{harmonizeHost} .fs-html-editor,{harmonizeHost} .fs-html-editor-surface,{harmonizeHost} .fs-html-ribbon-panels,{harmonizeHost} .fs-grid-card{{color:var(--fs-text)!important;background:var(--fs-surface)!important;border-color:var(--fs-border)}}" +
            $"{harmonizeHost} .fs-html-ribbon,{harmonizeHost} .fs-html-preview,{harmonizeHost} .fs-wizard__footer{{background:var(--fs-soft)!important;color:var(--fs-text)}}" +
            $"{harmonizeHost} .fs-html-ribbon-btn,{harmonizeHost} .fs-html-ribbon-tab,{harmonizeHost} .fs-wizard__step-text small{{color:var(--fs-text)}}" +
            $"{harmonizeHost} .fs-grid-table{{--bs-table-bg:var(--fs-surface);--bs-table-color:var(--fs-text)}}{harmonizeHost} .fs-grid-table.table-striped>tbody>tr:nth-of-type(odd)>*{{background-color:var(--fs-surface)}}" +
            (high ? $"{harmonizeHost} .btn{{border-width:2px!important;border-color:var(--fs-text)!important}}{harmonizeHost} .btn-primary,{harmonizeHost} .btn-success,{harmonizeHost} .btn-danger{{color:#fff!important}}{harmonizeHost} :is(.btn-outline-primary,.btn-outline-secondary,.btn-outline-success,.btn-outline-danger){{color:var(--fs-text)!important;background:var(--fs-surface)!important}}{harmonizeHost} a:not(.btn){{color:{link}!important;text-decoration:underline}}{harmonizeHost} :is(input,select,textarea,button,a):focus-visible{{outline:3px solid var(--fs-text)!important;outline-offset:2px}}{harmonizeHost} .form-control::placeholder{{color:var(--fs-muted);opacity:1}}{harmonizeHost} .is-invalid{{border-style:dashed!important;border-width:2px!important}}" : string.Empty);
    }
}
