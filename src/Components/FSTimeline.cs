/*
 * Renders an ordered list of timeline entries, each with a marker icon, an optional date, a bold
 * title and an optional description, under an optional heading. Entries come either from Itens or
 * from a delimited string. When a string is given, OnParametersSet parses it with ParseItems into
 * Itens before rendering. Entry types are folded into four styles by NormalizeType, and that style
 * drives both the item's CSS modifier and its default icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVEMEX.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components;

/// <summary>Timeline ordenada para exibir um fluxo de trabalho, aceites ou auditoria.</summary>
public class FSTimeline : FSComponentBase
{
    private const string ScopeAttribute = "b-6je57xrz1w";
    /// <summary>
    /// Removed from the caller's extra attributes so the root keeps its own id and class.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase) { "id", "class" };

    [Parameter] public IReadOnlyList<FSTimelineEntry> Itens { get; set; } = Array.Empty<FSTimelineEntry>();
    [Parameter] public string? Titulo { get; set; }
    [Parameter] public bool MostrarDatas { get; set; } = true;
    [Parameter] public bool Compacto { get; set; }

    /// <summary>
    /// When set, replaces Itens with entries parsed from this text. Items are split by
    /// SeparadorItens and fields by SeparadorCampos.
    /// </summary>
    [Parameter] public string? ItensSerializados { get; set; }
    [Parameter] public string SeparadorItens { get; set; } = ";;";
    [Parameter] public string SeparadorCampos { get; set; } = "|";

    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes => AdditionalAttributes?.Where(attribute => !ReservedAttributes.Contains(attribute.Key)).ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Hidden)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", EffectiveId);
        // Without the compact flag the null turns into empty text, leaving a trailing space.
        builder.AddAttribute(2, "class", "fs-timeline " + (Compacto ? "fs-timeline--compact" : null));
        builder.AddMultipleAttributes(3, SafeAdditionalAttributes);
        builder.AddAttribute(4, ScopeAttribute);

        if (!string.IsNullOrWhiteSpace(Titulo))
        {
            builder.OpenElement(5, "h3");
            builder.AddAttribute(6, "class", "fs-timeline__title");
            builder.AddAttribute(7, ScopeAttribute);
            builder.AddContent(8, Titulo);
            builder.CloseElement();
        }

        builder.OpenElement(9, "ol");
        builder.AddAttribute(10, "class", "fs-timeline__list");
        builder.AddAttribute(11, ScopeAttribute);

        foreach (var entry in Itens)
        {
            var type = NormalizeType(entry.Type);

            builder.OpenElement(12, "li");
            builder.AddAttribute(13, "class", "fs-timeline__item fs-timeline__item--" + type);
            builder.AddAttribute(14, ScopeAttribute);

            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "fs-timeline__marker");
            builder.AddAttribute(17, ScopeAttribute);
            builder.OpenElement(18, "i");
            // An explicit icon wins; only a null icon falls back to the one for the normalized
            // type.
            builder.AddAttribute(19, "class", entry.Icon ?? IconFor(type));
            builder.AddAttribute(20, "aria-hidden", "true");
            builder.AddAttribute(21, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(22, "\r\n                    ");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "fs-timeline__content");
            builder.AddAttribute(25, ScopeAttribute);

            // The date element appears only when dates are enabled and the entry has non-blank
            // date text.
            if (MostrarDatas && !string.IsNullOrWhiteSpace(entry.DateText))
            {
                builder.OpenElement(26, "time");
                builder.AddAttribute(27, ScopeAttribute);
                builder.AddContent(28, entry.DateText);
                builder.CloseElement();
            }

            builder.OpenElement(29, "strong");
            builder.AddAttribute(30, ScopeAttribute);
            builder.AddContent(31, entry.Title);
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(entry.Description))
            {
                builder.OpenElement(32, "p");
                builder.AddAttribute(33, ScopeAttribute);
                builder.AddContent(34, entry.Description);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Matching ignores case, so "Erro" becomes "danger". Any unknown value, including empty,
    /// becomes "info".
    /// </summary>
    private static string NormalizeType(string value) => value.ToLowerInvariant() switch
    {
        "sucesso" or "success" => "success",
        "erro" or "error" or "danger" => "danger",
        "warning" or "alerta" => "warning",
        _ => "info"
    };

    /// <summary>
    /// Expects an already normalized type; "info" and anything else get the dot icon.
    /// </summary>
    private static string IconFor(string type) => type switch
    {
        "success" => "bi bi-check-lg",
        "danger" => "bi bi-x-lg",
        "warning" => "bi bi-exclamation-lg",
        _ => "bi bi-dot"
    };

    /// <summary>
    /// Holds the last parsed string, so an identical string on a later parameter pass is not parsed
    /// again. A null string leaves Itens as supplied.
    /// </summary>
    private string? _lastSerializedItems;
    protected override void OnParametersSet()
    {
        if (ItensSerializados is null || string.Equals(ItensSerializados, _lastSerializedItems, StringComparison.Ordinal)) return;
        Itens = ParseItems(ItensSerializados);
        _lastSerializedItems = ItensSerializados;
    }

    /// <summary>
    /// Empty separators fall back to ";;" and "|". Items are trimmed, and empty ones are dropped.
    /// Items whose second field is missing or blank are skipped. For "ontem|Criado|Pedido
    /// aberto|sucesso;;x| |y", one entry is built from "Criado", "ontem", "Pedido aberto" and
    /// "success". The second item is skipped. Fields past the fourth are ignored.
    /// </summary>
    private IReadOnlyList<FSTimelineEntry> ParseItems(string source)
    {
        var itemSeparator = string.IsNullOrEmpty(SeparadorItens) ? ";;" : SeparadorItens;
        var fieldSeparator = string.IsNullOrEmpty(SeparadorCampos) ? "|" : SeparadorCampos;

        return source.Split(new[] { itemSeparator }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(raw => raw.Split(new[] { fieldSeparator }, StringSplitOptions.None))
            .Where(fields => fields.Length > 1 && !string.IsNullOrWhiteSpace(fields[1]))
            .Select(fields => new FSTimelineEntry(fields[1].Trim(), Field(fields, 0), Field(fields, 2), NormalizeType(Field(fields, 3) ?? string.Empty)))
            .ToArray();
    }

    /// <summary>
    /// Gives the trimmed field, or null when the index is past the end or the field is blank. A
    /// missing type therefore normalizes to "info".
    /// </summary>
    private static string? Field(string[] fields, int index) => index < fields.Length && !string.IsNullOrWhiteSpace(fields[index]) ? fields[index].Trim() : null;
}
