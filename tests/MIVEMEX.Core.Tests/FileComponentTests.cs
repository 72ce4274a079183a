using MIVEMEX.Core.Components;
using MIVEMEX.Core.Files;
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace MIVEMEX.Core.Tests;

public class FileComponentTests : BunitContext
{
    /// <summary>
    /// Only .pdf and .png are allowed, so ".exe" is refused by extension and a PNG named ".pdf" is
    /// refused by content.
    /// </summary>
    private readonly FSLocalFileStorage _storage = TestFiles.Storage(out _, ".pdf", ".png");

    public FileComponentTests()
    {
        Services.AddScoped<IFSLocalizer, FSLocalizer>();
        Services.AddSingleton<IFSFileStorage>(_storage);
        Services.AddSingleton<IFSFileManagerStorage>(_storage);
        Services.AddSingleton<IFSFileManagerAuthorizer, FSAllowFileManagerAuthorizer>();
        Services.AddSingleton<IFSHtmlSanitizer, FSHtmlSanitizer>();
        AddAuthorization().SetAuthorized("ana");
        // bUnit interop is strict by default, so every script call the components make must be set
        // up or the render throws.
        foreach (var name in new[] { "dependencyRegister", "localizedFileInitialize", "fileManagerInitialize", "fileManagerFocus",
                     "modalInitialize", "modalDispose", "htmlEditor.initialize", "click", "gridUploadDrop", "gridCaptureFocus", "gridRestoreFocus" })
            JSInterop.SetupVoid("MIVEMEX_Core." + name, _ => true).SetVoidResult();
        JSInterop.Setup<bool>("MIVEMEX_Core.initializeCompositeValidation", _ => true).SetResult(true);
    }

    private string Text(string key) => Services.GetRequiredService<IFSLocalizer>()[key];

    private static InputFileContent File(string name, string type) =>
        InputFileContent.CreateFromBinary(TestFiles.Genuine(type), name);

    private IReadOnlyList<FSStoredFile> Stored() => _storage.ListAsync().Result;

    [Fact]
    public void FSUpload_stores_the_picked_file_binds_its_id_previews_and_deletes_it()
    {
        string? value = null;
        var cut = Render<FSUpload>(p => p.Add(x => x.ValoresComponenteChanged, (string v) => value = v));

        // Without automatic upload, the file waits until the send button is clicked.
        cut.FindComponent<InputFile>().UploadFiles(File("Contrato.pdf", ".pdf"));
        cut.Find("button.fs-upload-send").Click();

        cut.WaitForAssertion(() => Assert.Equal("100", cut.Find("[role=progressbar]").GetAttribute("aria-valuenow")));
        Assert.Contains("Contrato.pdf", cut.Find(".fs-upload-item").TextContent);
        var stored = Assert.Single(Stored());
        Assert.Equal(stored.Id, value);
        cut.Find(".fs-upload-preview-link").Click();
        // The preview frame points at the file endpoint with "?preview=1", not at the plain
        // download.
        Assert.Equal("/_mivemex/files/" + stored.Id + "?preview=1", cut.WaitForElement("iframe").GetAttribute("src"));
        cut.Find(".fs-upload-delete").Click();
        // Deleting binds an empty string, not null.
        cut.WaitForAssertion(() => Assert.Equal("", value));
        Assert.Empty(Stored());
    }

    [Theory]
    [InlineData("Planilha.exe", ".pdf", "upload.extension_denied")]
    [InlineData("Falso.pdf", ".png", "upload.rejected")]
    public void FSUpload_shows_why_a_file_was_rejected(string name, string content, string message)
    {
        var cut = Render<FSUpload>(p => p.Add(x => x.HabilitarUploadAutomatico, true));

        cut.FindComponent<InputFile>().UploadFiles(File(name, content));

        // The message is the localized reason, then ": ", then the file name.
        cut.WaitForAssertion(() => Assert.Equal(Text(message) + ": " + name, cut.Find("[role=alert]").TextContent));
        Assert.Empty(Stored());
    }

    [Fact]
    public void FSFileList_links_the_stored_files_with_their_sizes()
    {
        // With 2048 bytes and 3 MiB, the expected sizes are "2.0 KB" and "3.0 MB". Commas are
        // replaced so that cultures with a decimal comma still match.
        FSStoredFile[] files = [new("abc.pdf", "Contrato.pdf", 2048, DateTimeOffset.Now), new("def.png", "Foto.png", 3 * 1024 * 1024, DateTimeOffset.Now)];

        var cut = Render<FSFileList>(p => p.Add(x => x.ArquivosTipados, files).Add(x => x.BasePath, "/_mivemex/files/").Add(x => x.MostrarTamanho, true));

        var links = cut.FindAll("a.list-group-item");
        Assert.Equal(["/_mivemex/files/abc.pdf", "/_mivemex/files/def.png"], links.Select(a => a.GetAttribute("href")));
        Assert.Equal(["Contrato.pdf2.0 KB", "Foto.png3.0 MB"], links.Select(a => a.TextContent.Replace(",", ".")));
    }

    [Fact]
    public void FSFileManager_creates_a_folder_uploads_into_it_searches_renames_and_deletes()
    {
        var cut = Render<FSFileManager>(p => p.Add(x => x.UrlBase, "/_mivemex/files/"));

        cut.Find(".bi-folder-plus").ParentElement!.Click();
        cut.WaitForElement("input[id$=_new]").Input("Docs");
        cut.Find("input[id$=_new] ~ button.btn-primary").Click();
        // The click sits inside WaitForAssertion so it retries until the new folder's row exists.
        cut.WaitForAssertion(() => cut.Find("tbody button.btn-link").Click());
        cut.WaitForAssertion(() => Assert.Equal("Docs", cut.Find(".breadcrumb-item:last-child").TextContent));
        cut.FindComponent<InputFile>().UploadFiles(File("Contrato.pdf", ".pdf"));
        cut.WaitForAssertion(() => Assert.Equal("Contrato.pdf", cut.Find("tbody a").TextContent));
        var id = Assert.Single(Stored()).Id;
        Assert.Equal("/_mivemex/files/" + id, cut.Find("tbody a").GetAttribute("href"));

        cut.Find(".breadcrumb-item button").Click();
        cut.WaitForAssertion(() => Assert.Equal("Docs", cut.Find("tbody button.btn-link").TextContent));
        cut.Find("input[type=search]").Input("contr");
        cut.Find("input[type=search]").KeyUp("t");
        cut.WaitForAssertion(() => Assert.Equal("Contrato.pdf", cut.Find("tbody a").TextContent));

        cut.Find("[data-fs-fm-rename]").Click();
        // Rename reads the field on change, not on input.
        cut.WaitForElement("input[id$=_rename]").Change("Contrato 2025.pdf");
        cut.Find("input[id$=_rename] ~ button.btn-primary").Click();
        cut.WaitForAssertion(() => Assert.Equal("Contrato 2025.pdf", cut.Find("tbody a").TextContent));
        Assert.Equal("Contrato 2025.pdf", Assert.Single(Stored()).Name);

        cut.Find("button.btn-outline-danger").Click();
        cut.WaitForElement(".modal-footer");
        // The last footer button of the confirmation modal confirms the deletion.
        cut.FindAll(".modal-footer button").Last().Click();
        cut.WaitForAssertion(() => Assert.Empty(Stored()));
    }

    [Fact]
    public void FSFileManager_uploads_a_folder_with_its_subfolders()
    {
        // The relative paths come back in the same order as the files uploaded below, so "a.png"
        // lands in "Fotos/2025" and "b.pdf" in "Fotos".
        JSInterop.Setup<string[]>("MIVEMEX_Core.fileManagerRelativePaths", _ => true).SetResult(["Fotos/2025/a.png", "Fotos/b.pdf"]);
        var cut = Render<FSFileManager>(p => p.Add(x => x.PermitirUploadPasta, true));

        // With folder upload enabled, the second InputFile is the folder picker.
        cut.FindComponents<InputFile>()[1].UploadFiles(File("a.png", ".png"), File("b.pdf", ".pdf"));

        cut.WaitForAssertion(() => Assert.Equal(2, Stored().Count));
        Assert.Equal("a.png", Assert.Single(_storage.BrowseAsync("Fotos/2025").Result).Name);
        Assert.Equal("b.pdf", Assert.Single(_storage.BrowseAsync("Fotos").Result, e => !e.IsDirectory).Name);
    }

    // The real script answers set/insert calls with the editor's innerHTML.
    private void EditorAnswers(string typed)
    {
        // Every read of the editor returns the typed HTML, whatever was set before.
        JSInterop.Setup<string>("MIVEMEX_Core.htmlEditor.set", _ => true).SetResult("");
        JSInterop.Setup<string>("MIVEMEX_Core.htmlEditor.html", _ => true).SetResult(typed);
    }

    [Fact]
    public void FSHTMLEditor_sanitizes_on_the_server_and_cleans_Word_html()
    {
        EditorAnswers("<p class=\"MsoNormal\" style=\"mso-margin-top-alt:auto;text-align:center\"><span lang=\"PT-BR\">Olá</span><o:p></o:p></p><script>alert(1)</script>");
        string? value = null;
        var cut = Render<FSHTMLEditor>(p => p.Add(x => x.ValorComponente, "<p onclick=\"x()\">Oi</p><img src=\"x\" onerror=\"alert(1)\">")
            .Add(x => x.ValorComponenteChanged, (string v) => value = v));

        // The initial value is sanitized before preview, which strips the event handler
        // attributes.
        Assert.Equal("<p>Oi</p><img src=\"x\">", cut.Find(".fs-html-preview").InnerHtml);
        cut.Find(".fs-html-editor-surface").Input("");

        // Word cleaning removes the Mso class, the mso- declaration, lang and o:p. Sanitizing
        // removes the script.
        cut.WaitForAssertion(() => Assert.Equal("<p style=\"text-align:center\"><span>Olá</span></p>", value));
        cut.Find(".bi-code-slash").ParentElement!.Click();
        cut.Find("textarea.fs-html-source").Input("<p>Oi <b");
        // In source mode, the unfinished tag reaches the value encoded, while the textarea keeps
        // the raw text.
        cut.WaitForAssertion(() => Assert.Equal("<p>Oi &lt;b", value));
        Assert.Equal("<p>Oi <b", cut.Find("textarea.fs-html-source").GetAttribute("value"));
    }

    [Fact]
    public void FSHTMLEditor_keeps_the_text_within_MaxLength()
    {
        EditorAnswers("<p>abcdefghij</p>");
        string? value = null;
        var cut = Render<FSHTMLEditor>(p => p.Add(x => x.MaxLength, 5).Add(x => x.ValorComponenteChanged, (string v) => value = v));

        cut.Find(".fs-html-editor-surface").Input("");

        // MaxLength counts text, so "<p>abcdefghij</p>" becomes "abcde". The trimmed value is also
        // written back to the editor through "set".
        cut.WaitForAssertion(() => Assert.Equal("abcde", value));
        Assert.Contains(JSInterop.Invocations["MIVEMEX_Core.htmlEditor.set"], i => "abcde".Equals(i.Arguments[1]));
    }

    [Fact]
    public void FSHTMLEditor_inserts_a_template()
    {
        EditorAnswers("");
        // Templates are written as "name|html". The setup answers only the insert of that
        // template's HTML.
        JSInterop.Setup<string>("MIVEMEX_Core.htmlEditor.insertHtml", i => "<p>Att.</p>".Equals(i.Arguments[1])).SetResult("<p>Oi</p><p>Att.</p>");
        string? value = null;
        var cut = Render<FSHTMLEditor>(p => p.Add(x => x.TemplatesHtml, "Assinatura|<p>Att.</p>").Add(x => x.ValorComponenteChanged, (string v) => value = v));

        cut.Find(".fs-html-template-bar select").Change("Assinatura");

        cut.WaitForAssertion(() => Assert.Equal("<p>Oi</p><p>Att.</p>", value));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FSHTMLEditor_stores_an_image_on_the_server_or_inlines_it(bool server)
    {
        EditorAnswers("");
        string? url = null;
        JSRuntimeInvocationHandler<string>? insert = null;
        // The matcher sets its own result because the image URL is only known once the call
        // arrives.
        insert = JSInterop.Setup<string>("MIVEMEX_Core.htmlEditor.insertImage", i =>
        {
            url = (string)i.Arguments[1]!;
            insert!.SetResult($"<p><img src=\"{url}\" alt=\"logo.png\"></p>");
            return true;
        });
        string? value = null;
        var cut = Render<FSHTMLEditor>(p => p.Add(x => x.UsarUploadServidor, server).Add(x => x.ValorComponenteChanged, (string v) => value = v));

        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(TestFiles.Genuine(".png"), "logo.png", contentType: "image/png"));

        cut.WaitForAssertion(() => Assert.Equal($"<p><img src=\"{url}\" alt=\"logo.png\"></p>", value));
        if (server)
        {
            var stored = Assert.Single(Stored());
            // Server images are stored with the "htmlimg_" prefix and linked through the file
            // endpoint.
            Assert.Equal(("/_mivemex/files/" + stored.Id, "htmlimg_logo.png"), (url, stored.Name));
        }
        else
        {
            // Inline images become a data URL holding the file's bytes in base64.
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(TestFiles.Genuine(".png")), url);
            Assert.Empty(Stored());
        }
    }

    [Fact]
    public void FSSignaturePad_binds_strokes_and_its_Undo_and_Clear_reach_the_value()
    {
        var png = "data:image/png;base64," + Convert.ToBase64String(TestFiles.Genuine(".png"));
        // The module is matched by path prefix, so a suffix after the file name still matches.
        var module = JSInterop.SetupModule(i => i.Arguments[0] is string path && path.StartsWith("./_content/MIVEMEX.Core/mivemex.signature.js"));
        module.SetupVoid("initialize", _ => true).SetVoidResult();
        module.SetupVoid("clear", _ => true).SetVoidResult();
        module.Setup<string>("undo", _ => true).SetResult(png);
        string? value = null;
        var cut = Render<FSSignaturePad>(p => p.Add(x => x.ValorComponenteChanged, (string? v) => value = v));

        // One extra byte makes this signature differ from the one "undo" returns, so the undo is
        // visible in the value.
        cut.InvokeAsync(() => cut.Instance.SignatureChanged("data:image/png;base64," + Convert.ToBase64String([.. TestFiles.Genuine(".png"), 1])));
        Assert.NotEqual(png, value);
        Assert.Contains("is-signed", cut.Find(".fs-signature-pad").ClassName);
        cut.Find("[data-fs-signature-undo]").Click();
        Assert.Equal(png, value);
        cut.Find("[data-fs-signature-clear]").Click();
        Assert.Null(value);
        Assert.DoesNotContain("is-signed", cut.Find(".fs-signature-pad").ClassName);
    }

    private sealed record Row(string? Anexo);

    /// <summary>
    /// The 1 KB limit still has to admit the generated PDF used in the upload test.
    /// </summary>
    private static readonly FSGridColumn<Row> UploadColumn = new()
    {
        Name = "Anexo", Title = "Anexo", Value = row => row.Anexo, FieldType = FSGridFieldType.Upload, TamanhoMaximoKB = 1
    };

    [Fact]
    public void FSGridUpload_stores_the_cell_file_and_previews_it()
    {
        string? value = null;
        var cut = Render<FSGridUpload<Row>>(p => p.Add(x => x.Column, UploadColumn).Add(x => x.ValueChanged, (string? v) => value = v));

        cut.FindComponent<InputFile>().UploadFiles(File("Nota.pdf", ".pdf"));
        cut.WaitForAssertion(() => Assert.Equal(Assert.Single(Stored()).Id, value));
        // Grid uploads are stored with the "grid_" prefix.
        Assert.Equal("grid_Nota.pdf", Stored()[0].Name);
        cut.Find(".fs-grid-upload-preview").Click();

        cut.WaitForAssertion(() => Assert.Equal("/_mivemex/files/" + value + "?preview=1", cut.Find(".fs-grid-file-preview iframe").GetAttribute("src")));
    }

    [Fact]
    public void A_grid_upload_cell_shows_the_stored_file_as_a_link_that_previews_it()
    {
        var id = _storage.SaveAsync("Nota.pdf", "application/pdf", new MemoryStream(TestFiles.Genuine(".pdf"))).Result.Id;
        var cut = Render<FSGrid<Row>>(p => p.Add(x => x.Itens, [new Row(id)]).Add(x => x.KeySelector, _ => "1")
            .Add(x => x.Colunas, [new() { Name = "Anexo", Title = "Anexo", Value = row => row.Anexo, FieldType = FSGridFieldType.Upload, UploadExibirComoLink = true }]));

        cut.WaitForElement(".fs-grid-upload-link").Click();

        Assert.Equal("Nota.pdf", cut.Find(".fs-grid-upload-link").TextContent);
        cut.WaitForAssertion(() => Assert.Equal("/_mivemex/files/" + id + "?preview=1", cut.Find(".fs-grid-file-preview iframe").GetAttribute("src")));
    }

    [Fact]
    public void FSGridUpload_says_the_file_is_missing_when_it_left_the_storage()
    {
        var id = _storage.SaveAsync("Nota.pdf", "application/pdf", new MemoryStream(TestFiles.Genuine(".pdf"))).Result.Id;
        var cut = Render<FSGridUpload<Row>>(p => p.Add(x => x.Column, UploadColumn).Add(x => x.Value, id));
        // The file is removed after render, so the cell still holds an id with no file behind it.
        _storage.DeleteAsync(id).Wait();

        cut.Find(".fs-grid-upload-preview").Click();

        cut.WaitForAssertion(() => Assert.Equal(Text("grid.file_missing"), cut.Find("[role=status]").TextContent));
        Assert.Empty(cut.FindAll("iframe"));
    }
}
