/*
 * Validates and stores files uploaded through a grid. It also builds download URLs from a relative
 * base path.
 */
using MIVEMEX.Core.Files;
using Microsoft.AspNetCore.Components.Forms;

namespace MIVEMEX.Core.Grid;

public static class FSGridFileUpload
{
    /// <summary>
    /// Returns null for a base path that is blank, protocol-relative, contains a scheme colon,
    /// backslash, query, fragment, dot segment or control character. Otherwise "/files/" with id "a
    /// b" yields "/files/a%20b".
    /// </summary>
    public static string? ResolveUrl(string basePath,string id) => string.IsNullOrWhiteSpace(basePath)||
        basePath.StartsWith("//")||basePath.Contains(':')||basePath.Contains('\\')||
        basePath.Contains('?')||basePath.Contains('#')||basePath.Split('/').Any(part=>part is "."or"..")||
        basePath.Any(char.IsControl) ? null : basePath.TrimEnd('/')+"/"+Uri.EscapeDataString(id);

    public static async Task<FSStoredFile> SaveAsync(IBrowserFile file,IFSFileStorage storage,
        IReadOnlyList<string> extensions,int maxKb,string? prefix,CancellationToken cancellationToken=default)
    {
        var extension=FSUploadSecurity.NormalizeExtension(Path.GetExtension(file.Name));
        // The limit is computed in long (maxKb*1024L) so large kilobyte values do not overflow
        // int.
        if(maxKb<=0||file.Size<=0||file.Size>maxKb*1024L||!extensions.Select(FSUploadSecurity.NormalizeExtension).Contains(extension,StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("File rejected.");
        // Prefixes are limited to 64 letters, digits, '_' or '-'.
        prefix??=""; if(prefix.Length>64||prefix.Any(c=>!(char.IsLetterOrDigit(c)||c is'_' or '-'))) throw new InvalidDataException("Invalid naming policy.");
        await using var input=file.OpenReadStream(maxKb*1024L,cancellationToken);
        using var buffer=new MemoryStream(); var chunk=new byte[64*1024]; int read;
        // The bytes actually read are re-checked against the limit in 64 KB chunks, because the
        // declared file.Size may not match the stream.
        while((read=await input.ReadAsync(chunk,cancellationToken))>0)
        {
            if(buffer.Length+read>maxKb*1024L) throw new InvalidDataException("File too large.");
            await buffer.WriteAsync(chunk.AsMemory(0,read),cancellationToken);
        }
        if(buffer.Length>maxKb*1024L) throw new InvalidDataException("File too large.");
        // The signature check reads from the start of the buffer, so the position is rewound after
        // copying.
        buffer.Position=0;
        if(!FSUploadValidator.HasValidSignature(buffer,extension)) throw new InvalidDataException("Invalid signature.");
        // Backslashes become slashes first, so GetFileName strips Windows-style directory parts on
        // any platform.
        var name=Path.GetFileName(file.Name.Replace('\\','/'));
        return await storage.SaveAsync(string.IsNullOrEmpty(prefix)?name:prefix+"_"+name,file.ContentType,buffer,cancellationToken);
    }
}
