/*
 * Shows ChildContent only when the current user passes an authorization check; otherwise it can
 * show a denial alert. OnParametersSetAsync reads the authentication state and builds a request
 * from the policy and from profile and permission lists normalized by ParseList. It stores the
 * evaluator's answer in _allowed, which both BuildRenderTree and HasAccess read. Until the first
 * evaluation completes, _allowed is false, so the denied branch renders.
 */
using MIVEMEX.Core.Authentication;
using MIVEMEX.Core.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace MIVEMEX.Core.Components
{
    public class FSPermissao : FSComponentBase
    {
        /// <summary>
        /// Starts false, so nothing protected is shown before OnParametersSetAsync finishes.
        /// </summary>
        private bool _allowed;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // When access is denied and MostrarMensagemNegado is false, nothing is rendered at
            // all.
            if (_allowed)
            {
                __builder.AddContent(0, ChildContent);
            }
            else if (MostrarMensagemNegado)
            {
                __builder.OpenElement(1, "div");
                __builder.AddAttribute(2, "class", CssClassMensagemNegado);
                __builder.AddAttribute(3, "role", "alert");
                __builder.AddContent(4, ResolvedDeniedMessage);
                __builder.CloseElement();
            }
        }

        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public string? Policy { get; set; }
        [Parameter] public object? PerfisPermitidos { get; set; }
        [Parameter] public object? PermissoesPermitidas { get; set; }
        [Parameter] public bool ExigirTodosPerfis { get; set; }
        [Parameter] public bool ExigirTodasPermissoes { get; set; }
        [Parameter] public bool MostrarMensagemNegado { get; set; }
        [Parameter] public string? MensagemNegado { get; set; }
        /// <summary>
        /// A null, empty or whitespace MensagemNegado falls back to the localized
        /// "permission.denied" text.
        /// </summary>
        private string ResolvedDeniedMessage =>
            string.IsNullOrWhiteSpace(MensagemNegado)
                ? Localizer.Get("permission.denied", "Acesso não autorizado.")
                : MensagemNegado;

        [Parameter] public string? SessaoPerfis { get; set; } = "FSLoginSocial.Perfis";
        [Parameter] public string? SessaoPermissoes { get; set; } = "FSLoginSocial.Permissoes";
        [Parameter] public string? Separador { get; set; } = ";";
        [Parameter] public string? CssClassMensagemNegado { get; set; } = "alert alert-warning";
        [Parameter] public bool NegarSeAnonimo { get; set; } = true;
        [Parameter] public string? SessaoUsuario { get; set; } = "FSLoginSocial.ID_Usuario";
        [Inject] private IFSLocalizer Localizer { get; set; } = default!;
        [Inject] private IFSAuthorizationEvaluator AuthorizationEvaluator { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

        /// <summary>
        /// Retorna se o usuário atual tem acesso ao componente.
        /// </summary>
        /// <returns>true quando o acesso é autorizado; caso contrário, false.</returns>
        public bool HasAccess()
        {
            return _allowed;
        }

        protected override async Task OnParametersSetAsync()
        {
            // Authorization is evaluated again on every parameter set, so changing lists or flags
            // re-runs the check.
            var authenticationState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var request = new FSAuthorizationRequest(
                Policy,
                ParseList(PerfisPermitidos),
                ParseList(PermissoesPermitidas),
                ExigirTodosPerfis,
                ExigirTodasPermissoes,
                NegarSeAnonimo);

            // The evaluator receives the principal, the request and a null third argument. Its
            // boolean result replaces any earlier decision.
            _allowed = await AuthorizationEvaluator.AuthorizeAsync(authenticationState.User, request, null);
        }

        /// <summary>
        /// Accepts null, a delimited string, a sequence of strings, or any other object converted
        /// to invariant text. Each character of Separador is its own delimiter, so "; ," splits on
        /// ';', ' ' and ','. An empty Separador falls back to ';'.
        /// </summary>
        private IReadOnlyList<string> ParseList(object? value)
        {
            var items = value switch
            {
                null => Array.Empty<string>(),
                string text => text.Split(
                    string.IsNullOrEmpty(Separador) ? new[] { ';' } : Separador.ToCharArray(),
                    StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
                IEnumerable<string> values => values,
                _ => [Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty]
            };

            // Blank and null entries are dropped, entries are trimmed, and case-insensitive
            // duplicates keep their first occurrence. With ";", " Admin; admin ;;Gestor" yields
            // ["Admin", "Gestor"].
            return items
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
