/*
 * Validates an uploaded HTML image and returns either a URL for a stored copy or an inline data
 * URI. UploadAsync checks the extension against a fixed MIME map and the policy, checks the
 * declared length, and reconciles the client content type. It then copies at most MaxFileSizeBytes
 * into memory and checks the byte signature. If useServer is set, the copy goes to IFSFileStorage
 * and the returned id is turned into a local URL. An IOException from that step falls back to a
 * data URI only when the caller's flag and both policy flags allow it.
 */
using MIVEMEX.Core.Security;

namespace MIVEMEX.Core.Files;

/// <summary>Host policy for Html image uploads.</summary>
public sealed class FSHtmlImagePolicy
{
    /// <summary>Whether inline <c>data:</c> URIs may be returned instead of stored local URLs.</summary>
    public bool AllowInlineImages { get; set; } = true;

    /// <summary>Whether inline fallback is permitted after server storage fails.</summary>
    public bool AllowBase64Fallback { get; set; }

    /// <summary>Maximum accepted image bytes.</summary>
    public long MaxFileSizeBytes { get; set; } = 4 * 1024 * 1024;

    /// <summary>Allowed image extensions.</summary>
    public HashSet<string> AllowedExtensions { get; set; } = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };
}
/// <summary>Result of an image upload.</summary>
public sealed record FSHtmlImageUploadResult(string Url, bool Stored, bool UsedFallback);

/// <summary>Validates and stores Html images through IFSFileStorage.</summary>
public sealed class FSHtmlImageUploader
{
    /// <summary>
    /// Shared with callers: save requests are handed to whatever storage was injected.
    /// </summary>
    private readonly IFSFileStorage storage;
    private readonly FSHtmlImagePolicy policy;
    public FSHtmlImageUploader(IFSFileStorage storage,FSHtmlImagePolicy policy)
    {
        this.storage=storage;
        this.policy=policy;
    }
    /// <summary>Stores an image and returns its URL or a validated data URI fallback.</summary>
    public async Task<FSHtmlImageUploadResult> UploadAsync(string name, string? contentType, Stream content,
        bool useServer, bool allowFallback, string basePath, string prefix, CancellationToken cancellationToken=default)
    {
        var extension=FSUploadSecurity.NormalizeExtension(Path.GetExtension(name));
        // Only these five extensions can yield a MIME type, so a policy entry outside this map is
        // still rejected.
        var mime=extension switch{".png"=>"image/png",".jpg"or".jpeg"=>"image/jpeg",".gif"=>"image/gif",
            ".webp"=>"image/webp",".bmp"=>"image/bmp",_=>null};
        if(mime==null||!policy.AllowedExtensions.Contains(extension)||!content.CanSeek||
            content.Length<=0||content.Length>policy.MaxFileSizeBytes)
            throw new InvalidDataException("Image type or size was rejected.");
        // A blank declared type skips this check. The aliases image/jpg and image/x-ms-bmp are
        // accepted for JPEG and BMP.
        if(!string.IsNullOrWhiteSpace(contentType) && !string.Equals(contentType,mime,StringComparison.OrdinalIgnoreCase) &&
            !(mime=="image/jpeg"&&contentType.Equals("image/jpg",StringComparison.OrdinalIgnoreCase)) &&
            !(mime=="image/bmp"&&contentType.Equals("image/x-ms-bmp",StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Image media type does not match its extension.");
        // Disposed when the method returns, after any data URI has been built from it.
        await using var validated=new MemoryStream();
        content.Position=0;var buffer=new byte[81920];long maximum=policy.MaxFileSizeBytes;
        while(true){
            // When fewer bytes than a full buffer remain, it asks for one more than allowed so
            // overflow is seen. With a limit of 100 and 90 bytes copied, it requests 11; if 11
            // arrive, the next check rejects the upload.
            long remaining=maximum-validated.Length;int request=remaining>=buffer.Length?buffer.Length:(int)remaining+1;
            int count=await content.ReadAsync(buffer.AsMemory(0,request),cancellationToken);if(count==0)break;
            // This bounds the bytes actually read, independent of the Length checked earlier.
            if(count>remaining)throw new InvalidDataException("Image type or size was rejected.");
            await validated.WriteAsync(buffer.AsMemory(0,count),cancellationToken);
        }
        validated.Position=0;
        if(validated.Length==0 || !FSUploadValidator.HasValidSignature(validated,extension))
            throw new InvalidDataException("Image signature was rejected.");
        if(useServer)
        {
            var safeBase=FSUrlSecurity.ResolveLocalUrl(basePath)
                ?? throw new InvalidDataException("Image endpoint must be local.");
            // The base is prefixed with "/" when the caller's base path began with one.
            if(basePath.TrimStart().StartsWith('/'))safeBase="/"+safeBase;
            try
            {
                validated.Position=0;
                // The stored name is the prefix, an underscore and the file-name part of name, so
                // "p1" and "a/b.png" give "p1_b.png".
                var result=await storage.SaveAsync(prefix+"_"+Path.GetFileName(name),mime,validated,cancellationToken);
                // The InvalidDataException thrown here is not an IOException, so it is not turned
                // into the fallback below.
                var url=FSUrlSecurity.ResolveLocalUrl(result.Id,safeBase)
                    ?? throw new InvalidDataException("Invalid stored image id.");
                return new(url,true,false);
            }
            catch(IOException) when(allowFallback && policy.AllowBase64Fallback && policy.AllowInlineImages)
            {
                return new(await DataUrlAsync(validated,mime,cancellationToken),false,true);
            }
        }
        // Reached when useServer is false; inline output then needs AllowInlineImages.
        if(!policy.AllowInlineImages)throw new InvalidDataException("Inline images are disabled by the host.");
        return new(await DataUrlAsync(validated,mime,cancellationToken),false,false);
    }
    /// <summary>
    /// Rewinds the buffer first, because signature checking and saving may have moved its position.
    /// </summary>
    private static async Task<string> DataUrlAsync(Stream content,string mime,CancellationToken cancellationToken)
    {
        content.Position=0;using var copy=new MemoryStream();
        await content.CopyToAsync(copy,cancellationToken);return "data:"+mime+";base64,"+Convert.ToBase64String(copy.ToArray());
    }
}
