// Stand-in for the external OAuth 2.0 sign-in provider (Google, Microsoft, ...) that MIVEMEX.Core's social login
// sends the user to. Served by the example host on this machine (MapOAuthStandIn); its authorize page lets the user
// type a name and e-mail, then the code, token and user-info endpoints answer as a real provider would.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

namespace MIVEMEX.Core.Example.Stubs;

/// <summary>
/// Serves a test OAuth 2.0 provider whose one-time codes and bearer tokens live only in static
/// memory. The form's name and email are returned as user info, and sub is the lowercased email.
/// </summary>
public static class FSOAuthStandIn
{
    private sealed record User(string Sub, string Name, string Email, string RedirectUri);
    private static readonly ConcurrentDictionary<string, User> Codes = new(), Tokens = new();
    private static string Random() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public static IEndpointRouteBuilder MapOAuthStandIn(this IEndpointRouteBuilder endpoints, string prefix)
    {
        // client_id is ignored and any redirect_uri is accepted, whereas a real provider checks
        // both against the client's registration.
        endpoints.MapGet(prefix + "/authorize", (string client_id, string redirect_uri, string? state) => Results.Content(
            $"""
            <!DOCTYPE html><html><head><meta charset="utf-8"><link rel="icon" href="data:,"><title>Provedor de teste</title></head><body>
            <h1>Provedor OAuth de teste</h1><form method="post">
            <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirect_uri)}">
            <input type="hidden" name="state" value="{WebUtility.HtmlEncode(state)}">
            <label>Nome <input name="name" required></label> <label>E-mail <input name="email" type="email" required></label>
            <button type="submit">Entrar</button> <button type="submit" name="deny" value="1" formnovalidate>Cancelar</button>
            </form></body></html>
            """, "text/html"));
        endpoints.MapPost(prefix + "/authorize", async (HttpContext context) =>
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            string redirect = form["redirect_uri"].ToString(), state = Uri.EscapeDataString(form["state"].ToString());
            if (form.ContainsKey("deny")) return Results.Redirect($"{redirect}?error=access_denied&state={state}");
            string code = Random(), email = form["email"].ToString();
            Codes[code] = new(email.ToLowerInvariant(), form["name"].ToString(), email, redirect);
            return Results.Redirect($"{redirect}?code={code}&state={state}");
        }).DisableAntiforgery();
        // The client secret is not checked and tokens never expire despite expires_in, unlike a
        // real provider.
        endpoints.MapPost(prefix + "/token", async (HttpContext context) =>
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            if (!Codes.TryRemove(form["code"].ToString(), out User? user) || user.RedirectUri != form["redirect_uri"])
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            string token = Random();
            Tokens[token] = user;
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        }).DisableAntiforgery();
        endpoints.MapGet(prefix + "/userinfo", (HttpContext context) =>
            Tokens.TryGetValue(context.Request.Headers.Authorization.ToString().Replace("Bearer ", ""), out User? user)
                ? Results.Json(new { sub = user.Sub, name = user.Name, email = user.Email })
                : Results.Unauthorized());
        return endpoints;
    }
}
