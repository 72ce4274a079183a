/*
 * Connects remote sign-in callbacks to the login flows opened by the login endpoint.
 * UseMIVEMEXResultCallbacks wraps a handler's ticket, failure and access-denied events. Each
 * wrapper runs the handler's own event first and, only if that set no result, builds an
 * FSLoginSocialResult and passes it through Finish to FSLoginResultStore. Finish needs the flow id
 * from the authentication properties and the secret from the flow cookie. When the store returns a
 * target, the browser goes there with a mivemexLogin query parameter naming the flow, and
 * FSOAuthResultPostConfigure applies the wrapping to OAuth schemes.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
namespace MIVEMEX.Core.Authentication;
public static class FSAuthenticationEvents
{
    public const string FlowItem = "MIVEMEX.Login.Flow";
    internal static string CookieName(string flow) => $"MIVEMEX.Login.{flow}";
    /// <summary>
    /// Lax keeps the cookie on top-level GET navigations such as the provider's redirect back, and
    /// five minutes bounds the whole login round trip. IsEssential lets the cookie be written even
    /// when a consent policy blocks non-essential cookies.
    /// </summary>
    internal static CookieOptions Cookie(HttpContext context) => new()
    {
        HttpOnly = true, Secure = context.Request.IsHttps, SameSite = SameSiteMode.Lax,
        Path = context.Request.PathBase.HasValue ? context.Request.PathBase.Value : "/",
        MaxAge = TimeSpan.FromMinutes(5), IsEssential = true
    };
    private static string? Finish(HttpContext context, AuthenticationProperties? properties,
        string scheme, FSLoginSocialResult result)
    {
        // Without a flow id the login was a plain challenge, so null is returned and the caller
        // keeps the handler's default behaviour.
        if (properties?.Items.TryGetValue(FlowItem, out string? id) != true || id is null) return null;
        FSLoginResultStore store = context.RequestServices.GetRequiredService<FSLoginResultStore>();
        // Complete is given the cookie secret for this id; a null target leaves the default
        // redirect in place.
        string? target = store.Complete(id, scheme, context.Request.Cookies[CookieName(id)], result);
        return target is null ? null : ResultUrl(target, id);
    }
    /// <summary>
    /// Rebuilds the target with any old mivemexLogin values dropped and the flow id appended,
    /// keeping the fragment last: "/page?a=1&amp;mivemexLogin=x#top" with id "f1" gives
    /// "/page?a=1&amp;mivemexLogin=f1#top", and with no id the parameter is only removed.
    /// </summary>
    internal static string ResultUrl(string target, string? id = null)
    {
        int fragment = target.IndexOf('#');
        string suffix = fragment < 0 ? "" : target[fragment..];
        string withoutFragment = fragment < 0 ? target : target[..fragment];
        int query = withoutFragment.IndexOf('?');
        string path = query < 0 ? withoutFragment : withoutFragment[..query];
        QueryString keptQuery = QueryString.Empty;
        if (query >= 0)
            foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> item in
                     QueryHelpers.ParseQuery(withoutFragment[query..]))
                if (item.Key != "mivemexLogin")
                    foreach (string? value in item.Value)
                        keptQuery = keptQuery.Add(item.Key, value ?? "");
        return path + (id is null ? keptQuery : keptQuery.Add("mivemexLogin", id)) + suffix;
    }
    public static T UseMIVEMEXResultCallbacks<T>(this T options) where T : RemoteAuthenticationOptions
    {
        RemoteAuthenticationEvents events = options.Events;
        // The existing handlers are captured before they are replaced, so they still run first;
        // any Result they set stops further work here.
        Func<TicketReceivedContext, Task> ticket = events.OnTicketReceived;
        Func<RemoteFailureContext, Task> failure = events.OnRemoteFailure;
        Func<AccessDeniedContext, Task> denied = events.OnAccessDenied;
        events.OnTicketReceived = async context =>
        {
            await ticket(context);
            if (context.Result is not null) return;
            ClaimsPrincipal? principal = context.Principal;
            // NameIdentifier is preferred over "sub"; a non-numeric subject gives a user id of 0,
            // while SubjectId keeps the raw string.
            string? subjectClaim = principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value ??
                principal?.FindFirst("sub")?.Value;
            FSLoginSocialResult result = new(true, context.Scheme.Name,
                int.TryParse(subjectClaim, out int userId) ? userId : 0,
                principal?.FindFirst(ClaimTypes.Email)?.Value, principal?.Identity?.Name, null)
            { SubjectId = subjectClaim };
            string? target = Finish(context.HttpContext, context.Properties, context.Scheme.Name, result);
            // Setting ReturnUri overrides the properties' RedirectUri, so after sign-in the
            // browser lands on the result URL.
            if (target is not null) context.ReturnUri = target;
        };
        events.OnRemoteFailure = async context =>
        {
            await failure(context);
            if (context.Result is not null) return;
            // HandleResponse stops the default failure handling once the redirect is set; with no
            // flow, the failure proceeds as usual.
            if (Finish(context.HttpContext, context.Properties, context.Scheme.Name,
                    new FSLoginSocialResult(false, context.Scheme.Name, 0, null, null, "authentication_failed")) is
                    { } error) { context.Response.Redirect(error); context.HandleResponse(); }
        };
        events.OnAccessDenied = async context =>
        {
            await denied(context);
            if (context.Result is not null) return;
            // A user who cancels at the provider is reported as login_cancelled in the same way.
            if (Finish(context.HttpContext, context.Properties, context.Scheme.Name,
                    new FSLoginSocialResult(false, context.Scheme.Name, 0, null, null, "login_cancelled")) is
                    { } error) { context.Response.Redirect(error); context.HandleResponse(); }
        }; return options;
    }
}
internal sealed class FSOAuthResultPostConfigure : IPostConfigureOptions<OAuthOptions>
{
    /// <summary>
    /// The name is ignored, so every named OAuthOptions instance is wrapped, and this runs after
    /// the app's own configuration has set its events.
    /// </summary>
    public void PostConfigure(string? name, OAuthOptions options) => options.UseMIVEMEXResultCallbacks();
}
public sealed class FSAuthenticationOptions
{
    public const string SectionName = "MIVEMEX:Authentication";
    /// <summary>
    /// The keys form the list of scheme names the login endpoint accepts, compared ignoring case.
    /// </summary>
    public Dictionary<string, string> Providers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Login and result paths have trailing slashes trimmed when routes are built, while LogoutPath
    /// is used exactly as given.
    /// </summary>
    public string LoginPath { get; set; } = "/_mivemex/auth/login";
    public string ResultPath { get; set; } = "/_mivemex/auth/result";
    public string LogoutPath { get; set; } = "/_mivemex/auth/logout";
    /// <summary>
    /// Used when a return URL fails the check; if this value also fails, "/" is used.
    /// </summary>
    public string DefaultReturnUrl { get; set; } = "/";
}
