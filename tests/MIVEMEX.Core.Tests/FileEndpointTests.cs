/*
 * Hosts the file endpoints on an in-memory test server and drives them over real HTTP requests.
 * InitializeAsync builds a fresh app for each test with its own temporary storage root and a
 * 1024-byte upload limit. A middleware signs every request in as a fixed user, and a token
 * endpoint is mapped beside the file endpoints. SendAsync asks that endpoint for an antiforgery
 * cookie and request token before each call that needs them. One test walks a file through upload,
 * list, download, preview and delete; the other expects each bad request to be refused and nothing
 * to be stored.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using MIVEMEX.Core.Files;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Tests;

public sealed class FileEndpointTests : IAsyncLifetime
{
    private WebApplication _app = null!;
    private HttpClient _client = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // A new GUID-named folder per test gives each test its own storage root, so tests do not
        // see each other's uploads.
        var root = Path.Combine(Path.GetTempPath(), "mivemex-tests", Guid.NewGuid().ToString("N"));
        // The oversize case relies on this limit: a genuine PDF followed by 1024 zero bytes is
        // always more than 1024 bytes.
        builder.Services.Configure<FSUploadPolicy>(policy => { policy.RootPath = root; policy.MaxFileSizeBytes = 1024; });
        builder.Services.AddSingleton<IFSFileStorage, FSLocalFileStorage>();
        builder.Services.AddAuthorization();
        builder.Services.AddAntiforgery();
        _app = builder.Build();
        // Registered before routing and authorization, so every request, including the token
        // request, arrives as the same authenticated user that the antiforgery tokens are issued
        // for.
        _app.Use((context, next) =>
        {
            context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "ana")], "test"));
            return next();
        });
        _app.UseRouting();
        _app.UseAuthorization();
        // GetAndStoreTokens writes the cookie token into the response and returns the matching
        // request token as the body; SendAsync sends the two back together.
        _app.MapGet("/token", (HttpContext context, IAntiforgery antiforgery) => antiforgery.GetAndStoreTokens(context).RequestToken);
        _app.MapMIVEMEXFileEndpoints();
        await _app.StartAsync();
        _client = _app.GetTestClient();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// With token set, it first calls /token and copies the cookie and the request token into the
    /// new request; a file goes in the multipart field named file under the given name.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, bool token = true, byte[]? file = null, string name = "a.pdf")
    {
        var request = new HttpRequestMessage(method, path);
        if (token)
        {
            var response = await _client.GetAsync("/token");
            // Split(';')[0] keeps only name=value from each Set-Cookie header, because attributes
            // such as path are not valid in a Cookie request header.
            request.Headers.Add("Cookie", response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
            request.Headers.Add("RequestVerificationToken", await response.Content.ReadAsStringAsync());
        }
        if (file is not null)
            request.Content = new MultipartFormDataContent { { new ByteArrayContent(file), "file", name } };
        return await _client.SendAsync(request);
    }

    [Fact]
    public async Task A_file_is_uploaded_listed_downloaded_previewed_and_deleted()
    {
        var pdf = TestFiles.Genuine(".pdf");
        // Upload answers 200 with the stored record; its Id, not the name Contrato.pdf, addresses
        // the file in every later call.
        var upload = await SendAsync(HttpMethod.Post, "/_mivemex/files/", file: pdf, name: "Contrato.pdf");
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        var stored = (await upload.Content.ReadFromJsonAsync<FSStoredFile>())!;

        var list = await _client.GetFromJsonAsync<FSStoredFile[]>("/_mivemex/files/");
        Assert.Equal("Contrato.pdf", Assert.Single(list!).Name);

        var download = await _client.GetAsync("/_mivemex/files/" + stored.Id);
        // A plain GET is expected to come back as a generic download; only the preview form
        // carries the PDF type, with nosniff telling the browser to keep that type.
        Assert.Equal("application/octet-stream", download.Content.Headers.ContentType!.MediaType);
        Assert.Equal(pdf, await download.Content.ReadAsByteArrayAsync());
        var head = await _client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "/_mivemex/files/" + stored.Id));
        Assert.Equal(HttpStatusCode.OK, head.StatusCode);
        var preview = await _client.GetAsync("/_mivemex/files/" + stored.Id + "?preview=1");
        Assert.Equal("application/pdf", preview.Content.Headers.ContentType!.MediaType);
        Assert.Equal("nosniff", preview.Headers.GetValues("X-Content-Type-Options").Single());

        // Delete needs the antiforgery pair and answers 204; the same id must then give 404.
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Delete, "/_mivemex/files/" + stored.Id)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/_mivemex/files/" + stored.Id)).StatusCode);
    }

    /// <summary>
    /// Each row is the method, the path, whether to send the antiforgery pair, which body to
    /// attach, and the expected status. A missing token or bad content gives 400. An id written
    /// with an encoded backslash, or naming .mivemex-manager.json, gives 404.
    /// </summary>
    [Theory]
    [InlineData("POST", "/_mivemex/files/", false, "pdf", HttpStatusCode.BadRequest)]       // no antiforgery token
    [InlineData("POST", "/_mivemex/files/", true, "oversize", HttpStatusCode.BadRequest)]
    [InlineData("POST", "/_mivemex/files/", true, "png", HttpStatusCode.BadRequest)]        // PNG content named .pdf
    [InlineData("DELETE", "/_mivemex/files/0123.pdf", false, null, HttpStatusCode.BadRequest)]
    [InlineData("GET", "/_mivemex/files/..%5Csecret.pdf", true, null, HttpStatusCode.NotFound)]
    [InlineData("GET", "/_mivemex/files/.mivemex-manager.json", true, null, HttpStatusCode.NotFound)]
    [InlineData("DELETE", "/_mivemex/files/..%5Csecret.pdf", true, null, HttpStatusCode.NotFound)]
    public async Task The_endpoints_refuse(string method, string path, bool token, string? content, HttpStatusCode expected)
    {
        // A PNG body is sent under the default name a.pdf, so its content contradicts its
        // extension; oversize pads a genuine PDF past the 1024-byte limit.
        var file = content switch
        {
            "pdf" => TestFiles.Genuine(".pdf"),
            "png" => TestFiles.Genuine(".png"),
            "oversize" => [.. TestFiles.Genuine(".pdf"), .. new byte[1024]],
            _ => null
        };

        var response = await SendAsync(new HttpMethod(method), path, token, file);

        Assert.Equal(expected, response.StatusCode);
        // Whatever the refusal, the listing must be empty afterwards; it is read without a token,
        // and a null result counts as empty.
        Assert.Empty(await _client.GetFromJsonAsync<FSStoredFile[]>("/_mivemex/files/") ?? []);
    }
}
