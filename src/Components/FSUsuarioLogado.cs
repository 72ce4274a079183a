/*
 * Shows the signed-in user as an avatar (photo or initials), a name, and optionally email and
 * sign-in provider, plus a POST logout form. OnInitializedAsync reads the claims once from
 * AuthenticationStateProvider into private fields. The render path derives the display name,
 * initials and provider label from those fields. Anonymous visitors get either a placeholder block
 * or nothing, depending on MostrarQuandoAnonimo. The photo URL is kept only when it is absolute
 * https or when FSUrlSecurity.ResolveLocalUrl accepts it; otherwise the initials are shown.
 */
using System;
using MIVEMEX.Core;
using MIVEMEX.Core.Authentication;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Mostra dados do usuario autenticado e aciona o logout sem apagar dependencias de uso quando estiver anonimo.
/// </summary>
public class FSUsuarioLogado : FSComponentBase
{
    /// <summary>
    /// Caller attributes with these names, in any case, are dropped so the root's id and class come
    /// only from the component.
    /// </summary>
    private static readonly HashSet<string> ReservedAttributes = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "class"
    };

    [Inject] private IFSLocalizer Localizer { get; set; } = default!;
    [Inject] private IOptions<FSAuthenticationOptions> Options { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Parameter] public int ID_Componente { get; set; }
    [Parameter] public bool MostrarQuandoAnonimo { get; set; } = true;
    [Parameter] public bool MostrarEmail { get; set; } = true;
    [Parameter] public bool MostrarProvedor { get; set; } = true;
    [Parameter] public bool MostrarLogout { get; set; } = true;
    [Parameter] public string RedirecionarAposLogout { get; set; } = "/";
    [Parameter] public string? TextoAnonimo { get; set; }
    [Parameter] public string? TextoBotaoLogout { get; set; }
    [Parameter] public string? UsuarioCssClass { get; set; }


    private string ComponentToken => ResolveComponentToken(ID_Componente);
    private string RootId => "FSUsuarioLogado_" + ComponentToken;
    /// <summary>
    /// For an anonymous visitor with UsuarioCssClass "x" this yields "fs-usuario-logado
    /// fs-usuario-logado--anonimo x".
    /// </summary>
    private string RootCssClass => "fs-usuario-logado" + (_authenticated ? "" : " fs-usuario-logado--anonimo") + (string.IsNullOrWhiteSpace(UsuarioCssClass) ? "" : " " + UsuarioCssClass);
    private string ResolvedAnonymousText => string.IsNullOrWhiteSpace(TextoAnonimo) ? Localizer.Get("user.anonymous", "Usuario nao autenticado") : TextoAnonimo!;
    private string ResolvedLogoutText => string.IsNullOrWhiteSpace(TextoBotaoLogout) ? Localizer.Get("common.logout", "Sair") : TextoBotaoLogout!;

    private bool _authenticated;
    private string? _name;
    private string? _email;
    private string? _provider;
    private string? _photoUrl;

    /// <summary>
    /// When signed in, a blank name falls back to the email and then to "?"; when anonymous, the
    /// localised anonymous text is shown.
    /// </summary>
    private string DisplayName => _authenticated ? (string.IsNullOrWhiteSpace(_name) ? _email ?? "?" : _name!) : ResolvedAnonymousText;
    private string Initials => DisplayName.Split(new[] { ' ', '.', '_', '-', '@' }, System.StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } parts
        ? parts.Length == 1 ? parts[0][..System.Math.Min(2, parts[0].Length)].ToUpperInvariant() : $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant()
        : "?";

    /// <summary>
    /// Known providers get a display name; any other value is shown as stored, and a null provider
    /// gives an empty string.
    /// </summary>
    private string ProviderLabel => _provider?.Trim().ToLowerInvariant() switch
    {
        "google" => "Google",
        "facebook" => "Facebook",
        "microsoft" or "azuread" => "Microsoft",
        _ => _provider ?? ""
    };

    private string SafeReturnUrl => RedirecionarAposLogout.StartsWith('/') && !RedirecionarAposLogout.StartsWith("//") ? RedirecionarAposLogout : "/";

    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes =>
        AdditionalAttributes?
            .Where(attribute => !ReservedAttributes.Contains(attribute.Key))
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, System.StringComparer.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Hidden) return;

        // An anonymous visitor with MostrarQuandoAnonimo false gets no markup at all.
        if (!_authenticated && !MostrarQuandoAnonimo) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", RootId);
        builder.AddAttribute(2, "class", RootCssClass);
        builder.AddMultipleAttributes(3, SafeAdditionalAttributes);

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "fs-usuario-logado__avatar");
        if (_authenticated && _photoUrl != null)
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "src", _photoUrl);
            builder.AddAttribute(8, "alt", DisplayName);
            builder.AddAttribute(9, "referrerpolicy", "no-referrer");
            // The inline handler hides the broken image and unhides the next sibling, so the
            // initials span must stay directly after the img.
            builder.AddAttribute(10, "onerror", "this.hidden=true;this.nextElementSibling.hidden=false;");
            builder.CloseElement();

            builder.OpenElement(11, "span");
            // Starts hidden and is revealed only by the img onerror handler above.
            builder.AddAttribute(12, "hidden");
            builder.AddAttribute(13, "aria-hidden", "true");
            builder.AddContent(14, Initials);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "aria-hidden", "true");
            builder.AddContent(17, Initials);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "fs-usuario-logado__meta");

        builder.OpenElement(20, "strong");
        builder.AddContent(21, DisplayName);
        builder.CloseElement();

        if (_authenticated && MostrarEmail && !string.IsNullOrWhiteSpace(_email))
        {
            builder.OpenElement(22, "small");
            builder.AddContent(23, _email);
            builder.CloseElement();
        }

        if (_authenticated && MostrarProvedor && !string.IsNullOrWhiteSpace(_provider))
        {
            builder.OpenElement(24, "small");
            builder.AddContent(25, ProviderLabel);
            builder.CloseElement();
        }

        builder.CloseElement();

        // The logout form appears only for a signed-in user.
        if (_authenticated && MostrarLogout)
        {
            builder.OpenElement(26, "form");
            builder.AddAttribute(27, "method", "post");
            builder.AddAttribute(28, "action", Options.Value.LogoutPath);
            builder.AddAttribute(29, "class", "fs-usuario-logado__logout");

            // Renders the antiforgery field that the POST to the logout path carries.
            builder.OpenComponent<AntiforgeryToken>(30);
            builder.CloseComponent();

            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "type", "hidden");
            builder.AddAttribute(33, "name", "returnUrl");
            // Only the filtered SafeReturnUrl is posted, never the raw parameter.
            builder.AddAttribute(34, "value", SafeReturnUrl);
            builder.CloseElement();

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(37, "type", "submit");
            builder.AddMarkupContent(38, "<i class=\"bi bi-box-arrow-right me-1\" aria-hidden=\"true\"></i>");
            builder.AddContent(39, ResolvedLogoutText);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // O componente confia no middleware ASP.NET Core: NameIdentifier/Name/Email/Provider vem das claims criadas no callback OAuth.
        var user = (await AuthenticationStateProvider.GetAuthenticationStateAsync()).User;
        // A missing identity counts as anonymous.
        _authenticated = user.Identity?.IsAuthenticated == true;
        // Uses the identity name first, then a "name" claim.
        _name = user.Identity?.Name ?? user.FindFirst("name")?.Value;
        _email = user.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value ?? user.FindFirst("email")?.Value;
        // Without a "provider" claim, the identity's authentication type is used as the provider.
        _provider = user.FindFirst("provider")?.Value ?? user.Identity?.AuthenticationType;

        // Foto do provider e HTML e vem de claim externo: aceita https ou caminho local; o onerror no img cai para iniciais.
        var photo = user.FindFirst("picture")?.Value;
        // Uri.TryCreate returns false for null, relative or malformed values, and plain http is
        // not accepted here; those cases fall through to the local-path check.
        if (Uri.TryCreate(photo, UriKind.Absolute, out Uri? photoUri) && photoUri.Scheme == Uri.UriSchemeHttps)
        {
            _photoUrl = photo;
            return;
        }

        var localPhoto = FSUrlSecurity.ResolveLocalUrl(photo);
        if (localPhoto != null)
        {
            // When the raw claim began with a slash, one is added in front of the resolved value;
            // if ResolveLocalUrl returns null, _photoUrl stays null and the initials are shown.
            _photoUrl = photo?.TrimStart().StartsWith('/') == true ? "/" + localPhoto : localPhoto;
        }
    }

}
