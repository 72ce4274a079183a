/*
 * Exercises the storage layer directly, without HTTP. First it checks the content-signature check
 * by itself. Then it drives an FSLocalFileStorage from TestFiles.Storage, which has a fresh root
 * and a list of allowed extensions. The tests cover content that claims the wrong type,
 * upload-policy refusals, opaque ids, folder names and file ids that point outside the root, name
 * conflicts that ignore case, and deletion of folders that are not empty. Refusal tests also check
 * that nothing was left in the listing or on disk.
 */
using System.Text;
using MIVEMEX.Core.Files;

namespace MIVEMEX.Core.Tests;

public class FileStorageTests
{
    [Theory]
    [InlineData(".pdf")]
    [InlineData(".png")]
    [InlineData(".jpg")]
    [InlineData(".gif")]
    [InlineData(".webp")]
    [InlineData(".bmp")]
    [InlineData(".docx")]
    [InlineData(".xlsx")]
    [InlineData(".doc")]
    [InlineData(".txt")]
    public void A_genuine_file_of_each_type_has_a_valid_signature_and_the_stream_is_rewound(string extension)
    {
        using var stream = new MemoryStream(TestFiles.Genuine(extension));
        // The stream starts at position 5, so the check must read from the start itself, and
        // afterwards it must put the position back to 0.
        stream.Position = 5;

        Assert.True(FSUploadValidator.HasValidSignature(stream, extension));
        Assert.Equal(0, stream.Position);
    }

    /// <summary>
    /// The first value is the extension claimed for the file and the second is the type whose
    /// genuine bytes are supplied. A related format is still refused, as with the two zip-based
    /// office formats.
    /// </summary>
    [Theory]
    [InlineData(".pdf", ".png")]   // a PNG renamed to .pdf
    [InlineData(".jpg", ".gif")]
    [InlineData(".webp", ".bmp")]
    [InlineData(".docx", ".xlsx")] // a zip package, but a workbook
    [InlineData(".xls", ".pdf")]
    [InlineData(".exe", ".pdf")]   // a type outside the known list
    public void A_file_whose_content_is_another_type_is_refused(string extension, string realType)
    {
        using var stream = new MemoryStream(TestFiles.Genuine(realType));

        Assert.False(FSUploadValidator.HasValidSignature(stream, extension));
    }

    [Fact]
    public void Forged_headers_are_refused()
    {
        // Zip magic with no package behind it, and text carrying a NUL byte.
        Assert.False(FSUploadValidator.HasValidSignature(new MemoryStream([0x50, 0x4B, 0x03, 0x04, 1, 2, 3, 4]), ".docx"));
        Assert.False(FSUploadValidator.HasValidSignature(new MemoryStream(Encoding.ASCII.GetBytes("abc\0def")), ".csv"));
    }

    /// <summary>
    /// The storage here allows only .pdf and .html, yet .html is refused. An empty body, or a PDF
    /// padded with 1024 zero bytes, fails even under an allowed name.
    /// </summary>
    [Theory]
    [InlineData("a.pdf", ".png")]      // content does not match the extension
    [InlineData("a.png", ".png")]      // extension outside the policy
    [InlineData("a.html", ".txt")]     // active content, though the policy lists .html
    [InlineData("a.pdf", "empty")]
    [InlineData("a.pdf", "oversize")]
    public async Task The_upload_policy_refuses_the_file(string name, string content)
    {
        var storage = TestFiles.Storage(out var root, ".pdf", ".html");
        var bytes = content switch
        {
            "empty" => [],
            "oversize" => [.. TestFiles.Genuine(".pdf"), .. new byte[1024]],
            _ => TestFiles.Genuine(content)
        };

        // Every refusal surfaces as InvalidDataException, and both the listing and the root folder
        // must stay empty. A root that was never created counts as empty.
        await Assert.ThrowsAsync<InvalidDataException>(() => storage.SaveAsync(name, "application/octet-stream", new MemoryStream(bytes)));
        Assert.Empty(await storage.ListAsync());
        Assert.Empty(Directory.Exists(root) ? Directory.GetFiles(root) : []);
    }

    [Fact]
    public async Task Stored_files_get_an_opaque_id_and_keep_their_name()
    {
        var storage = TestFiles.Storage(out var root, ".pdf");

        var stored = await storage.SaveAsync("Relatório.pdf", "application/pdf", new MemoryStream(TestFiles.Genuine(".pdf")));

        // The id is 32 lowercase hex characters plus the original extension, and the file on disk
        // is named by that id. The accented display name is kept only in the record.
        Assert.Matches("^[0-9a-f]{32}\\.pdf$", stored.Id);
        Assert.Equal("Relatório.pdf", stored.Name);
        Assert.True(File.Exists(Path.Combine(root, stored.Id)));
        await using var read = await storage.OpenReadAsync(stored.Id);
        // The opened stream's length must equal the saved PDF's byte count, and await using
        // disposes it before the test ends.
        Assert.Equal(TestFiles.Genuine(".pdf").Length, read!.Length);
    }

    /// <summary>
    /// Names containing a separator or a parent step must throw ArgumentException before anything
    /// is created. The root must then list nothing, and no folder may appear beside it.
    /// </summary>
    [Theory]
    [InlineData("../outside")]
    [InlineData("a/b")]
    [InlineData("..")]
    public async Task A_folder_name_cannot_leave_the_root(string name)
    {
        var storage = TestFiles.Storage(out var root, ".pdf");

        await Assert.ThrowsAsync<ArgumentException>(() => storage.CreateDirectoryAsync(name));
        Assert.Empty(await storage.BrowseAsync());
        Assert.False(Directory.Exists(Path.Combine(root, "..", "outside")));
    }

    /// <summary>
    /// Both separator styles and an absolute path are tried. Any exception type is accepted; both
    /// read and delete only have to throw.
    /// </summary>
    [Theory]
    [InlineData("../secret.pdf")]
    [InlineData("..\\secret.pdf")]
    [InlineData("/etc/passwd")]
    public async Task A_file_id_cannot_leave_the_root(string id)
    {
        var storage = TestFiles.Storage(out _, ".pdf");

        await Assert.ThrowsAnyAsync<Exception>(() => storage.OpenReadAsync(id));
        await Assert.ThrowsAnyAsync<Exception>(() => storage.DeleteAsync(id));
    }

    /// <summary>
    /// Conflicts ignore case: docs clashes with Docs at the root, and B.pdf clashes with b.pdf
    /// inside Docs. After the failed rename both files keep their names, listed as a.pdf then
    /// b.pdf.
    /// </summary>
    [Fact]
    public async Task A_name_already_used_in_the_folder_is_a_conflict()
    {
        var storage = TestFiles.Storage(out _, ".pdf");
        await storage.CreateDirectoryAsync("Docs");
        var file = await storage.SaveInDirectoryAsync("a.pdf", "application/pdf", new MemoryStream(TestFiles.Genuine(".pdf")), "Docs");
        await storage.SaveInDirectoryAsync("b.pdf", "application/pdf", new MemoryStream(TestFiles.Genuine(".pdf")), "Docs");

        await Assert.ThrowsAsync<FSFileManagerNameConflictException>(() => storage.CreateDirectoryAsync("docs"));
        await Assert.ThrowsAsync<FSFileManagerNameConflictException>(() => storage.RenameAsync(file.Id, "B.pdf"));
        Assert.Equal(["a.pdf", "b.pdf"], (await storage.BrowseAsync("Docs")).Select(e => e.Name));
    }

    [Fact]
    public async Task A_folder_is_deleted_only_when_empty()
    {
        var storage = TestFiles.Storage(out _, ".pdf");
        await storage.CreateDirectoryAsync("Docs");
        await storage.CreateDirectoryAsync("Sub", "Docs");

        // Folder entries are addressed as dir: plus a slash-separated path. A folder that still
        // holds a subfolder throws IOException; once the child is deleted the parent can be
        // deleted too, leaving the root empty.
        await Assert.ThrowsAsync<IOException>(() => storage.DeleteEntryAsync("dir:Docs"));
        Assert.True(await storage.DeleteEntryAsync("dir:Docs/Sub"));
        Assert.True(await storage.DeleteEntryAsync("dir:Docs"));
        Assert.Empty(await storage.BrowseAsync());
    }
}
