/*
 * Maps the login, logout and result-delivery endpoints for external sign-in, and keeps every
 * redirect on a local path. A login request may open a flow in FSLoginResultStore. The flow id
 * travels in the authentication properties and its secret goes into a short-lived cookie, so the
 * remote callbacks in FSAuthenticationEvents can complete that flow. The page then fetches an
 * antiforgery token and posts to the result endpoint to collect the outcome. Logout and result
 * delivery both reject requests that fail antiforgery validation, and every URL taken from a query
 * or form passes through SafeLocalReturnUrl first.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
namespace MIVEMEX.Core.Authentication;
public static class FSAuthenticationEndpoints
{
    public static IEndpointRouteBuilder MapMIVEMEXAuthenticationEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Paths are read once here, when the route templates are built, so changing the options
        // later does not move the endpoints.
        FSAuthenticationOptions options = endpoints.ServiceProvider
            .GetRequiredService<IOptions<FSAuthenticationOptions>>()
            .Value;
        // Trailing slashes are trimmed so a LoginPath of "/auth/login/" still yields
        // "/auth/login/{scheme}" rather than a double slash.
        endpoints.MapGet($"{options.LoginPath.TrimEnd('/')}/{{scheme}}", LoginAsync).AllowAnonymous();
        endpoints.MapPost(options.LogoutPath, LogoutAsync).RequireAuthorization();
        // Hands the page an antiforgery request token and stores the matching cookie token, which
        // the POST to the result endpoint must present; no-store keeps the token out of caches.
        endpoints.MapGet($"{options.ResultPath.TrimEnd('/')}/{{flow}}/token", (string flow, HttpContext context, IAntiforgery antiforgery) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return Results.Json(new { RequestToken = antiforgery.GetAndStoreTokens(context).RequestToken });
        }).AllowAnonymous();
        endpoints.MapPost($"{options.ResultPath.TrimEnd('/')}/{{flow}}", ConsumeAsync).AllowAnonymous();
        return endpoints;
    }
    private static async Task<IResult> LoginAsync(
        string scheme, string? returnUrl, string? errorUrl, string? callbackUrl, string? componentId, HttpContext context,
        IOptions<FSAuthenticationOptions> options, IAuthenticationSchemeProvider schemes)
    {
        // Only scheme names listed as Providers keys are accepted, matched ignoring case, and the
        // configured spelling then replaces the route value for all later lookups.
        string? configured = options.Value.Providers.Keys.FirstOrDefault(key =>
            key.Equals(scheme, StringComparison.OrdinalIgnoreCase));
        if (configured is null) return Results.NotFound();
        scheme = configured;
        string localReturnUrl = SafeLocalReturnUrl(returnUrl, options.Value.DefaultReturnUrl);
        // A missing or failing error URL falls back to the return URL, which has already been
        // checked.
        string errorTarget = SafeLocalReturnUrl(errorUrl, localReturnUrl);
        FSLoginResultStore.StartResult? pending = null;
        AuthenticationProperties properties = new() { RedirectUri = localReturnUrl };
        // A flow is opened only when a component id is given and the result store is registered;
        // otherwise login is a plain challenge that returns to localReturnUrl.
        if (!string.IsNullOrWhiteSpace(componentId) &&
            context.RequestServices.GetService<FSLoginResultStore>() is { } store)
        {
            FSLoginResultStore.StartResult? start = store.Start(scheme, componentId, localReturnUrl,
                errorTarget, string.IsNullOrWhiteSpace(callbackUrl) ? null : SafeLocalReturnUrl(callbackUrl, localReturnUrl));
            // A null start is answered with 429 Too Many Requests, and no flow cookie is set.
            if (start is null) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
            pending = start;
            // The flow id rides through the remote round trip inside the properties, while the
            // secret stays in a cookie keyed by that id; Complete and IssueDelivery later receive
            // both.
            properties.Items[FSAuthenticationEvents.FlowItem] = start.Id;
            context.Response.Cookies.Append(FSAuthenticationEvents.CookieName(start.Id), start.Secret,
                FSAuthenticationEvents.Cookie(context));
        }
        // A configured provider with no registered handler cannot be challenged, so an open flow
        // is completed at once as a provider_unavailable failure and the component still receives
        // an outcome.
        if (await schemes.GetSchemeAsync(scheme) is null)
        {
            if (pending is not null)
            {
                FSLoginResultStore transfer = context.RequestServices.GetRequiredService<FSLoginResultStore>();
                // If Complete returns null, the redirect falls back to the error target, still
                // tagged with the flow id.
                string target = transfer.Complete(pending.Id, scheme, pending.Secret,
                    new FSLoginSocialResult(false, scheme, 0, null, null, "provider_unavailable")) ?? errorTarget;
                return Results.LocalRedirect(FSAuthenticationEvents.ResultUrl(target, pending.Id));
            }
            return Results.LocalRedirect(errorTarget);
        }
        return Results.Challenge(properties, [scheme]);
    }
    private static async Task<IResult> ConsumeAsync(
        string flow, string componentId, HttpContext context, IAntiforgery antiforgery,
        FSLoginResultStore store)
    {
        context.Response.Headers.CacheControl = "no-store";
        try
        {
            await antiforgery.ValidateRequestAsync(context);
        }
        catch (AntiforgeryValidationException)
        {
            return Results.BadRequest();
        }
        // The secret is read from the flow's own cookie; when that cookie is absent, null is
        // passed to IssueDelivery.
        string? result = store.IssueDelivery(flow, componentId ?? "", context.Request.Cookies[FSAuthenticationEvents.CookieName(flow)]);
        // 204 means IssueDelivery produced nothing for this flow, component and secret, and the
        // cookie is left in place.
        if (result is null) return Results.NoContent();
        // Deleting with the same Cookie options matters because a cookie is removed only when its
        // path matches the one it was set with.
        context.Response.Cookies.Delete(FSAuthenticationEvents.CookieName(flow),
            FSAuthenticationEvents.Cookie(context));
        return Results.Json(new { Token = result });
    }
    private static async Task<IResult> LogoutAsync(HttpContext context, IAntiforgery antiforgery, IOptions<FSAuthenticationOptions> options)
    {
        try
        {
            await antiforgery.ValidateRequestAsync(context);
        }
        catch (AntiforgeryValidationException)
        {
            return Results.BadRequest();
        }
        // The form is read only after antiforgery validation passes; an absent returnUrl field
        // gives an empty string, which fails the check and falls back to DefaultReturnUrl.
        IFormCollection form = await context.Request.ReadFormAsync();
        string returnUrl = form["returnUrl"].ToString();
        // No scheme is named, so the default sign-out scheme is used.
        await context.SignOutAsync();
        // LocalRedirect refuses non-local URLs, and the check above guarantees at least "/".
        return Results.LocalRedirect(SafeLocalReturnUrl(returnUrl, options.Value.DefaultReturnUrl));
    }
    public static string SafeLocalReturnUrl(string? value, string fallback)
    {
        return IsSafeLocalReturnUrl(value) ? value! : IsSafeLocalReturnUrl(fallback) ? fallback : "/";
    }
    internal static bool IsSafeLocalReturnUrl(string? url)
    {
        // Rejects protocol-relative "//host" and backslash forms, which browsers may read as
        // another host, and any control characters.
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith('/') || url.StartsWith("//") || url.Contains('\\') ||
            url.Any(char.IsControl)) return false;
        string decoded = url;
        // Up to three rounds of decoding catch nested encodings: "/%252F%252Fhost" becomes
        // "/%2F%2Fhost", then "///host", which starts with two slashes and is refused on the
        // second pass.
        for (int index = 0; index < 3; index++)
        {
            try
            {
                decoded = Uri.UnescapeDataString(decoded);
            }
            catch (UriFormatException)
            {
                // A decoding error counts as a failed check.
                return false;
            }
            if (decoded.StartsWith("//") || decoded.Contains('\\') ||
                decoded.Any(char.IsControl)) return false;
        }
        return true;
    }
}
