/*
 * Renders a Blazor avatar as a wrapper div. Inside it sits a span with either an image or
 * uppercase initials plus a visually hidden label, an optional status dot, and optionally a meta
 * span with the name and status text. Size and colors pass through FSCssSecurity into CSS custom
 * properties on the inner span, with defaults as fallback. An image is used only when its URL
 * parses as relative or as absolute http/https; otherwise initials are shown. Nothing renders when
 * Hidden is set.
 */
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Avatar acessível com imagem, fallback por iniciais, tamanho e status simples.
/// </summary>
public class FSAvatar : FSComponentBase
{
    /// <summary>Nome do usuário.</summary>
    [Parameter] public string? Nome { get; set; }

    /// <summary>URL da imagem do avatar.</summary>
    [Parameter] public string? ImagemUrl { get; set; }

    /// <summary>Texto alternativo da imagem.</summary>
    [Parameter] public string? TextoAlternativo { get; set; }

    /// <summary>Tamanho em pixels ou unidade CSS compatível.</summary>
    [Parameter] public string Tamanho { get; set; } = "48px";

    /// <summary>Cor do fallback por iniciais.</summary>
    [Parameter] public string CorFundo { get; set; } = "#0d6efd";

    /// <summary>Cor do texto por iniciais.</summary>
    [Parameter] public string CorTexto { get; set; } = "#ffffff";

    /// <summary>Status simples: online, offline, ausente ou ocupado.</summary>
    [Parameter] public string? Status { get; set; }

    /// <summary>Se verdadeiro, renderiza o nome ao lado do avatar.</summary>
    [Parameter] public bool MostrarNome { get; set; }

    /// <summary>Se verdadeiro, renderiza o texto do status.</summary>
    [Parameter] public bool MostrarStatusTexto { get; set; }

    /// <summary>Classe principal do avatar. Padrão: fs-avatar.</summary>
    [Parameter] public string AvatarCssClass { get; set; } = "fs-avatar";

    /// <summary>
    /// Each value goes through FSCssSecurity with its own default as fallback, so the style string
    /// always carries the three custom properties.
    /// </summary>
    private string CssVariables => $"--fs-avatar-size:{FSCssSecurity.Length(Tamanho, "48px")};--fs-avatar-bg:{FSCssSecurity.Color(CorFundo, "#0d6efd")};--fs-avatar-color:{FSCssSecurity.Color(CorTexto, "#ffffff")};";
    /// <summary>
    /// Uses TextoAlternativo unless it is blank, then Nome, and "Avatar" only when Nome is null.
    /// </summary>
    private string AltText => string.IsNullOrWhiteSpace(TextoAlternativo) ? (Nome ?? "Avatar") : TextoAlternativo;
    private string Initials
    {
        get
        {
            // Splits on single spaces and drops empty pieces, e.g. "ana maria souza" gives "AS",
            // "Bob" gives "BO", "li" gives "LI", and a null or blank name gives "?".
            var partes = (Nome ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return partes.Length switch
            {
                0 => "?",
                1 => partes[0][..Math.Min(2, partes[0].Length)].ToUpperInvariant(),
                _ => $"{partes[0][0]}{partes[^1][0]}".ToUpperInvariant(),
            };
        }
    }

    /// <summary>
    /// Relative URLs pass unchanged, while absolute ones must use http or https; for example a
    /// javascript: or data: URL yields null and the initials fallback. A null ImagemUrl fails
    /// TryCreate.
    /// </summary>
    private string? SafeImageUrl => Uri.TryCreate(ImagemUrl, UriKind.RelativeOrAbsolute, out var uri) && (!uri.IsAbsoluteUri || uri.Scheme == "http" || uri.Scheme == "https") ? ImagemUrl : null;
    /// <summary>
    /// Maps Portuguese and English status words, trimmed and case-insensitive, to one of four
    /// modifier suffixes; any other value gives null and no status dot.
    /// </summary>
    private string? StatusClass => (Status ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "online" or "ativo" => "online",
        "offline" or "inativo" => "offline",
        "ocupado" or "busy" => "busy",
        "ausente" or "away" => "away",
        _ => null,
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Hidden)
        {
            return;
        }

        var seq = 0;
        builder.OpenElement(seq++, "div");
        // When MostrarNome is false, null is appended, leaving the class as "fs-avatar-wrap " with
        // a trailing space.
        builder.AddAttribute(seq++, "class", "fs-avatar-wrap " + (MostrarNome ? "fs-avatar-wrap--with-name" : null));

        builder.OpenElement(seq++, "span");
        builder.AddAttribute(seq++, "id", EffectiveId);
        builder.AddAttribute(seq++, "class", AvatarCssClass);
        builder.AddAttribute(seq++, "style", CssVariables);
        // Caller-supplied attributes land on the inner avatar span, not on the wrapper div.
        builder.AddMultipleAttributes(seq++, AdditionalAttributes);

        var imagem = SafeImageUrl;
        if (imagem is not null)
        {
            builder.OpenElement(seq++, "img");
            builder.AddAttribute(seq++, "src", imagem);
            builder.AddAttribute(seq++, "alt", AltText);
            builder.CloseElement();
        }
        else
        {
            // Initials are hidden from assistive technology; the visually hidden span below
            // carries the accessible name instead.
            builder.OpenElement(seq++, "span");
            builder.AddAttribute(seq++, "aria-hidden", "true");
            builder.AddContent(seq++, Initials);
            builder.CloseElement();

            builder.OpenElement(seq++, "span");
            builder.AddAttribute(seq++, "class", "visually-hidden");
            builder.AddContent(seq++, AltText);
            builder.CloseElement();
        }

        var statusClass = StatusClass;
        if (statusClass is not null)
        {
            // The dot is aria-hidden, so screen readers get the status only through the meta span
            // when MostrarStatusTexto is set.
            builder.OpenElement(seq++, "i");
            builder.AddAttribute(seq++, "class", "fs-avatar__status fs-avatar__status--" + statusClass);
            builder.AddAttribute(seq++, "aria-hidden", "true");
            builder.CloseElement();
        }

        // Closes the inner avatar span, so the meta span becomes its sibling inside the wrapper.
        builder.CloseElement();

        if (MostrarNome || MostrarStatusTexto)
        {
            builder.OpenElement(seq++, "span");
            builder.AddAttribute(seq++, "class", "fs-avatar__meta");

            if (MostrarNome)
            {
                builder.OpenElement(seq++, "strong");
                builder.AddContent(seq++, Nome);
                builder.CloseElement();
            }

            // Shows the raw Status text rather than the normalized class, so unrecognized statuses
            // still appear here when non-blank.
            if (MostrarStatusTexto && !string.IsNullOrWhiteSpace(Status))
            {
                builder.OpenElement(seq++, "small");
                builder.AddContent(seq++, Status);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
