/*
 * Sets up and runs the example web host: Razor components with interactive server rendering, the
 * MIVEMEX core services and endpoints, and cookie authentication fed by an OAuth sign-in against
 * the provider that MapOAuthStandIn serves in this same app. Services are registered on the
 * builder first, then the app is built and the middleware and endpoints are added in order.
 */
using System.Security.Claims;
using System.Text.Json;
using MIVEMEX.Core;
using MIVEMEX.Core.Authentication;
using MIVEMEX.Core.Example.Components;
using MIVEMEX.Core.Example.Stubs;
using MIVEMEX.Core.Files;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMIVEMEXCore(builder.Configuration);
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddAuthorization();
// Cookies are the default scheme, so the OAuth handler signs the user into the cookie after its
// callback, and later requests are authenticated from that cookie.
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie()
    .AddOAuth("OAuthStub", options =>
    {
        // The provider is the stand-in in stubs/ (FSOAuthStandIn), found through the OAuthStub settings.
        IConfigurationSection settings = builder.Configuration.GetSection("OAuthStub");
        // The ! only silences the compiler; a key missing from the OAuthStub section still leaves
        // null here.
        options.ClientId = settings["ClientId"]!;
        options.ClientSecret = settings["ClientSecret"]!;
        options.AuthorizationEndpoint = settings["AuthorizationEndpoint"]!;
        options.TokenEndpoint = settings["TokenEndpoint"]!;
        options.UserInformationEndpoint = settings["UserInformationEndpoint"]!;
        // The handler sends this path, made absolute, as redirect_uri, and the provider compares
        // it again when the code is exchanged at the token endpoint.
        options.CallbackPath = "/signin-oauthstub";
        // SameAsRequest lets the correlation cookie work over plain HTTP, and Lax sends it back on
        // the provider's top-level redirect to the callback.
        options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        options.CorrelationCookie.SameSite = SameSiteMode.Lax;
        // These map the sub, name and email keys of the user-info JSON to claims.
        options.ClaimActions.MapJsonKey(ClaimTypes.NameIdentifier, "sub");
        options.ClaimActions.MapJsonKey(ClaimTypes.Name, "name");
        options.ClaimActions.MapJsonKey(ClaimTypes.Email, "email");
        // The OAuth handler does not read user info by itself, so this event calls the user-info
        // endpoint with the access token and runs the claim mappings above on the reply.
        options.Events.OnCreatingTicket = async context =>
        {
            using HttpRequestMessage request = new(HttpMethod.Get, context.Options.UserInformationEndpoint);
            request.Headers.Authorization = new("Bearer", context.AccessToken);
            using HttpResponseMessage response = await context.Backchannel.SendAsync(request, context.HttpContext.RequestAborted);
            // A non-success reply, such as a 401 for an unknown token, throws here and the sign-in
            // fails.
            response.EnsureSuccessStatusCode();
            using JsonDocument user = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            context.RunClaimActions(user.RootElement);
        };
    });

var app = builder.Build();

// Files under node_modules in the content root are served at /lib.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "node_modules")),
    RequestPath = "/lib"
});
// Authentication must come before authorization so that the user is known when policies are
// checked.
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.MapMIVEMEXAuthenticationEndpoints();
app.MapMIVEMEXFileEndpoints();
// Mounts the test provider under /_stub/oauth.
app.MapOAuthStandIn("/_stub/oauth");

app.Run();
