/*
 * Checks that an upload's bytes match its claimed extension. Most formats get a test on the first
 * 16 bytes and text formats get a full scan. For .docx and .xlsx, a bounded inspection of the ZIP
 * package and its content-types manifest follows. Every path restores the stream position, so
 * callers can reuse the stream afterwards.
 */
using System.IO.Compression;
using System.Xml;

namespace MIVEMEX.Core.Files;

public static class FSUploadValidator
{
    /// <summary>True when the content starts as a genuine file of the extension; the stream is left at position 0.</summary>
    public static bool HasValidSignature(Stream stream, string extension)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Seeking is required because every check rewinds, so other streams are rejected rather
        // than consumed.
        if (!stream.CanSeek || !stream.CanRead) return false;
        extension = FSUploadSecurity.NormalizeExtension(extension);
        var buffer = new byte[16];
        stream.Position = 0;
        var count = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        try
        {
            return extension switch
            {
                ".pdf" => StartsWith(buffer, count, "%PDF-"u8),
                ".png" => StartsWith(buffer, count, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]),
                ".jpg" or ".jpeg" => StartsWith(buffer, count, [0xFF, 0xD8, 0xFF]),
                ".gif" => StartsWith(buffer, count, "GIF87a"u8) || StartsWith(buffer, count, "GIF89a"u8),
                ".webp" => StartsWith(buffer, count, "RIFF"u8) && StartsWith(buffer.AsSpan(8), count - 8, "WEBP"u8),
                ".bmp" => StartsWith(buffer, count, "BM"u8),
                ".docx" or ".xlsx" => StartsWith(buffer, count, [0x50, 0x4B, 0x03, 0x04]) && HasValidOpenXmlPackage(stream, extension),
                ".doc" or ".xls" => StartsWith(buffer, count, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]),
                ".txt" or ".csv" => IsText(stream),
                _ => false
            };
        }
        finally { stream.Position = 0; }
    }

    /// <summary>
    /// Scans the whole stream in 80 KiB chunks; any zero byte marks it as binary, and an empty
    /// stream counts as text.
    /// </summary>
    private static bool IsText(Stream stream)
    {
        stream.Position = 0;
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            if (Array.IndexOf(buffer, (byte)0, 0, read) >= 0) return false;
        return true;
    }

    private static bool HasValidOpenXmlPackage(Stream stream, string extension)
    {
        var start = stream.Position;
        try
        {
            stream.Position = 0;
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            // Packages with no entries or more than 4096 are refused before any entry is examined.
            if (archive.Entries.Count is > 4096 or 0) return false;
            var parts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long uncompressed = 0;
            foreach (var entry in archive.Entries)
            {
                var part = entry.FullName.Replace('\\', '/');
                // Names are compared with forward slashes and without case, so "A/x.xml" and
                // "a\x.xml" collide as duplicates; absolute names and ".." segments also fail.
                if (part.StartsWith('/') || part.Split('/').Contains("..") || !parts.Add(part)) return false;
                // Caps the total declared uncompressed size at 512 MiB; the subtraction form
                // cannot overflow as the sum grows.
                if (entry.Length > 536870912L - uncompressed) return false;
                uncompressed += entry.Length;
                // Refuses extreme compression: a 2 MiB entry stored in 8 KiB has a ratio of 256,
                // which is above 200. Entries up to 1 MiB are exempt.
                if (entry.CompressedLength > 0 && entry.Length > entry.CompressedLength * 200L && entry.Length > 1024 * 1024) return false;
            }
            var expectedPart = extension == ".docx" ? "word/document.xml" : "xl/workbook.xml";
            if (!parts.Contains("[Content_Types].xml") || !parts.Contains("_rels/.rels") || !parts.Contains(expectedPart)) return false;
            var manifest = archive.Entries.First(e => string.Equals(e.FullName, "[Content_Types].xml", StringComparison.OrdinalIgnoreCase));
            var expectedMime = extension == ".docx"
                ? "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml";
            // Override entries name parts with a leading slash, e.g. "/word/document.xml".
            return HasValidManifest(manifest, "/" + expectedPart, expectedMime);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or NotSupportedException or XmlException)
        {
            return false;
        }
        finally { stream.Position = start; }
    }

    private static bool HasValidManifest(ZipArchiveEntry entry, string part, string mime)
    {
        if (entry.Length is <= 0 or > 256 * 1024) return false;
        using var buffer = new MemoryStream();
        using (var input = entry.Open())
        {
            var data = new byte[4096];
            while (true)
            {
                // Allows one byte past the 256 KiB limit so that oversized content is detected:
                // with 262144 bytes buffered, one more byte can be read, and the next check
                // rejects it.
                var remaining = Math.Min(data.Length, 256 * 1024 - (int)buffer.Length + 1);
                var count = input.Read(data, 0, remaining);
                if (count == 0) break;
                if (count > 256 * 1024 - buffer.Length) return false;
                buffer.Write(data, 0, count);
            }
        }
        // The declared length must equal the bytes actually read, so an entry header that
        // misstates its size fails.
        if (buffer.Length != entry.Length) return false;
        buffer.Position = 0;
        // DTDs are prohibited and no resolver is set, so the manifest cannot pull in external
        // content or expand entities.
        using var reader = XmlReader.Create(buffer, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 256 * 1024,
            ConformanceLevel = ConformanceLevel.Document
        });
        if (reader.MoveToContent() != XmlNodeType.Element || reader.LocalName != "Types"
            || reader.NamespaceURI != "http://schemas.openxmlformats.org/package/2006/content-types") return false;
        // Only direct children of Types count, and PartName must match exactly. A matching entry
        // with a different ContentType fails at once, and duplicates fail the final count.
        var matches = 0;
        while (reader.Read())
            if (reader.NodeType == XmlNodeType.Element && reader.Depth == 1 && reader.LocalName == "Override"
                && reader.NamespaceURI == "http://schemas.openxmlformats.org/package/2006/content-types"
                && reader.GetAttribute("PartName") == part)
            {
                if (reader.GetAttribute("ContentType") != mime) return false;
                matches++;
            }
        return matches == 1;
    }

    private static bool StartsWith(ReadOnlySpan<byte> buffer, int count, ReadOnlySpan<byte> signature)
        => count >= signature.Length && buffer[..signature.Length].SequenceEqual(signature);
}
