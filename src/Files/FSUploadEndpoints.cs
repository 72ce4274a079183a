/*
 * Maps an authorized route group that uploads, lists, downloads and deletes files, handing
 * persistence to IFSFileStorage. A group filter sets private no-store caching and nosniff headers
 * before each handler runs. Upload and delete check the antiforgery token before touching storage,
 * and upload also checks the form shape and the FSUploadPolicy size limit. Downloads are sent as
 * octet-stream unless preview=1 asks FSUploadSecurity for a content type. Storage
 * ArgumentExceptions become 404 on the id routes and 400 on upload.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;

namespace MIVEMEX.Core.Files;

public static class FSUploadEndpoints
{
    public static RouteGroupBuilder MapMIVEMEXFileEndpoints(this IEndpointRouteBuilder endpoints, string prefix = "/_mivemex/files")
    {
        // RequireAuthorization on the group covers every route mapped below, so none of the
        // handlers is reachable anonymously.
        var group = endpoints.MapGroup(prefix).RequireAuthorization();
        // Uploads and listings are server-private or user-specific.
        group.AddEndpointFilter(async (context, next) =>
        {
            // Headers are set before next runs, so they are already on the response when the
            // result writes its body.
            context.HttpContext.Response.Headers.CacheControl = "private, no-store";
            context.HttpContext.Response.Headers.XContentTypeOptions = "nosniff";
            return await next(context);
        });

        group.MapPost("/", UploadAsync);
        group.MapGet("/", async (IFSFileStorage storage, CancellationToken ct) =>
            Results.Ok(await storage.ListAsync(ct)));
        group.MapGet("/{id}", DownloadAsync);
        // HEAD shares DownloadAsync, so it gets the same not-found and id-error handling as GET.
        group.MapMethods("/{id}", ["HEAD"], DownloadAsync);
        group.MapDelete("/{id}", DeleteAsync);
        return group;
    }

    private static async Task<IResult> UploadAsync(
        HttpRequest request,
        IAntiforgery antiforgery,
        IOptions<FSUploadPolicy> options,
        IFSFileStorage storage,
        CancellationToken cancellationToken)
    {
        // The token is checked before the form is read, so a request that fails it never has its
        // body parsed.
        try { await antiforgery.ValidateRequestAsync(request.HttpContext); }
        catch (AntiforgeryValidationException) { return Results.BadRequest(new { error = "Invalid antiforgery token." }); }
        if (!request.HasFormContentType) return Results.BadRequest(new { error = "multipart/form-data is required." });
        var form = await request.ReadFormAsync(cancellationToken);
        // Zero files or several files in one request are both rejected.
        if (form.Files.Count != 1) return Results.BadRequest(new { error = "Exactly one file is required." });
        var file = form.Files[0];
        // With the default limit of 10485760 bytes, a 10485761-byte file is rejected, and so is an
        // empty file.
        if (file.Length is <= 0 || file.Length > options.Value.MaxFileSizeBytes)
            return Results.BadRequest(new { error = "The file was rejected by the upload policy." });
        await using var input = file.OpenReadStream();
        // The whole file is buffered in memory, which the size check above bounds.
        await using var buffered = new MemoryStream();
        await input.CopyToAsync(buffered, cancellationToken);
        // Rewinding is needed because CopyToAsync leaves the position at the end, and SaveAsync
        // would otherwise read nothing.
        buffered.Position = 0;
        // Storage rejections give the same generic 400 as the size check, while other exceptions
        // propagate.
        try
        {
            return Results.Ok(await storage.SaveAsync(file.FileName, file.ContentType, buffered, cancellationToken));
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        {
            return Results.BadRequest(new { error = "The file was rejected by the upload policy." });
        }
    }

    private static async Task<IResult> DownloadAsync(
        string id,
        HttpRequest request,
        IFSFileStorage storage,
        CancellationToken cancellationToken)
    {
        try
        {
            var stream = await storage.OpenReadAsync(id, cancellationToken);
            // A null stream from storage means the id has no file, which is answered with 404.
            if (stream is null)
            {
                return Results.NotFound();
            }

            // Only the exact query value "1" selects preview, and anything else downloads as
            // octet-stream.
            if (request.Query["preview"] == "1")
            {
                return Results.File(
                    stream,
                    contentType: FSUploadSecurity.PreviewContentType(id),
                    enableRangeProcessing: true);
            }

            return Results.File(
                stream,
                "application/octet-stream",
                fileDownloadName: null,
                lastModified: default,
                entityTag: null,
                enableRangeProcessing: true);
        }
        catch (ArgumentException)
        {
            // An id that storage rejects with ArgumentException is answered with 404, the same as
            // a missing file.
            return Results.NotFound();
        }
    }

    private static async Task<IResult> DeleteAsync(
        string id,
        HttpContext context,
        IAntiforgery antiforgery,
        IFSFileStorage storage,
        CancellationToken cancellationToken)
    {
        try
        {
            await antiforgery.ValidateRequestAsync(context);
        }
        catch (AntiforgeryValidationException)
        {
            return Results.BadRequest(new { error = "Invalid antiforgery token." });
        }

        try
        {
            // A true result means the file was removed (204), and false means it was not found
            // (404).
            return await storage.DeleteAsync(id, cancellationToken) ? Results.NoContent() : Results.NotFound();
        }
        catch (ArgumentException)
        {
            return Results.NotFound();
        }
    }
}
