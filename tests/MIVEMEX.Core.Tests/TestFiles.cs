/*
 * Provides file fixtures: sample bytes for each extension, a builder for a minimal Open XML
 * package, and a local file storage whose policy sets a 1024-byte maximum and the given
 * extensions.
 */
using System.IO.Compression;
using System.Text;
using MIVEMEX.Core.Files;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Options;

namespace MIVEMEX.Core.Tests;

/// <summary>Genuine file contents per type, and a local storage over a fresh temporary folder.</summary>
internal static class TestFiles
{
    /// <summary>
    /// Unknown extensions throw, so a mistyped case fails at once instead of running against empty
    /// content.
    /// </summary>
    public static byte[] Genuine(string extension) => extension switch
    {
        ".pdf" => Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n"),
        ".png" => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52],
        ".jpg" => [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0],
        ".gif" => Encoding.ASCII.GetBytes("GIF89a\x01\0\x01\0\0\0\0;"),
        ".webp" => Encoding.ASCII.GetBytes("RIFF\x1a\0\0\0WEBPVP8L\x0d\0\0\0/\0\0\0"),
        ".bmp" => Encoding.ASCII.GetBytes("BM\x1e\0\0\0\0\0\0\0\x1a\0\0\0"),
        ".docx" => OpenXml("word/document.xml", "wordprocessingml.document"),
        ".xlsx" => OpenXml("xl/workbook.xml", "spreadsheetml.sheet"),
        ".doc" => [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0, 0, 0],
        ".txt" => Encoding.UTF8.GetBytes("nome;valor\nações;1\n"),
        _ => throw new ArgumentException(extension)
    };

    /// <summary>
    /// The kind fills the content-type override for the main part: for example,
    /// wordprocessingml.document yields
    /// application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml. The rels
    /// part and the main part hold only stub XML.
    /// </summary>
    public static byte[] OpenXml(string mainPart, string kind)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed. The disposal must come
        // before ToArray because it writes the zip's closing records.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text)
            {
                // Disposing the writer closes the entry stream, and that must happen before the
                // next CreateEntry because create mode allows only one open entry at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
            Add("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + $"<Override PartName=\"/{mainPart}\" ContentType=\"application/vnd.openxmlformats-officedocument.{kind}.main+xml\"/></Types>");
            Add("_rels/.rels", "<Relationships/>");
            Add(mainPart, "<document/>");
        }
        return buffer.ToArray();
    }

    public static FSLocalFileStorage Storage(out string root, params string[] extensions)
    {
        // Each call gets a new GUID folder, so tests never see each other's files.
        root = Path.Combine(Path.GetTempPath(), "mivemex-tests", Guid.NewGuid().ToString("N"));
        var policy = new FSUploadPolicy { RootPath = root, MaxFileSizeBytes = 1024 };
        policy.AllowedExtensions.UnionWith(extensions);
        return new FSLocalFileStorage(Options.Create(policy), new HostingEnvironment { ContentRootPath = root });
    }
}
