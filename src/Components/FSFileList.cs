/*
 * Displays a list of downloadable file links inside `FSFieldLayout`, passing its dependency and
 * layout settings through to that wrapper. Entries come, in order of preference, from
 * `ArquivosTipados`, from `Arquivos` when it is a sequence of `FSStoredFile`, or from `Arquivos`
 * parsed as a delimited string. Each entry becomes an anchor whose URL joins `BasePath` and the
 * entry path through `FSUrlSecurity`, falling back to "#". An empty result shows a localized
 * message, and sizes appear only when `MostrarTamanho` is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MIVEMEX.Core.Files;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Security;

namespace MIVEMEX.Core.Components;

public class FSFileList : FSComponentBase
{
    /// <summary>
    /// `Path` builds the link, `Name` is the displayed text, and `Size` is preformatted text that
    /// is empty when unknown.
    /// </summary>
    private sealed record FileEntry(string Path, string Name, string Size);

    [Parameter]
    public int ID_Componente { get; set; }

    [Parameter]
    public int IDComponentePai { get; set; }

    [Parameter]
    public string? ComponenteFilho { get; set; }

    /// <summary>Base path used to build file hyperlinks.</summary>
    [Parameter]
    public string BasePath { get; set; } = "/uploads/";

    /// <summary>Supported values: "nome|tamanho", "nome", or comma/semicolon-separated entries.</summary>
    [Parameter]
    public object? Arquivos { get; set; }

    /// <summary>Typed attachment metadata. The browser never receives the physical storage path.</summary>
    [Parameter]
    public IReadOnlyList<FSStoredFile>? ArquivosTipados { get; set; }

    [Parameter]
    public bool MostrarTamanho { get; set; }

    [Inject]
    private IFSLocalizer Localizer { get; set; } = null!;

    /// <summary>
    /// Both element ids below derive from this token, so they change together when `ID_Componente`
    /// changes.
    /// </summary>
    private string ComponentToken => ResolveComponentToken(ID_Componente);

    private string ContainerId => "componente_" + ComponentToken;

    private string ListId => "FL_" + ComponentToken;

    /// <summary>
    /// Recomputed on each access; `RenderFileList` reads it once into a local.
    /// </summary>
    private IReadOnlyList<FileEntry> ResolvedFiles => ResolveFiles();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<FSFieldLayout>(0);
        __builder.AddComponentParameter(1, "DependencyToken", FieldDependencyToken);
        __builder.AddComponentParameter(2, "DependencyChildren", FieldDependencyChildren);
        __builder.AddComponentParameter(3, "DependencyValues", FieldDependencyValues);
        __builder.AddComponentParameter(4, "DependencyResponse", FieldDependencyResponse);
        __builder.AddComponentParameter(5, "DependencyEnabled", DependencyActive);
        // Activity changes from the dependency observer go to the inherited
        // `SetDependencyActiveAsync`, and `DependencyActive` flows back in as `DependencyEnabled`.
        __builder.AddComponentParameter(6, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
        __builder.AddComponentParameter(7, "Id", ListId);
        __builder.AddComponentParameter(8, "ContainerId", ContainerId);
        __builder.AddComponentParameter(9, "TextoComponente", TextoComponente);
        __builder.AddComponentParameter(10, "IDComponentePai", IDComponentePai);
        __builder.AddComponentParameter(11, "ContainerCssClass", ContainerCssClass);
        __builder.AddComponentParameter(12, "RowCssClass", RowCssClass);
        __builder.AddComponentParameter(13, "LabelColumnCssClass", LabelColumnCssClass);
        __builder.AddComponentParameter(14, "InputColumnCssClass", InputColumnCssClass);
        __builder.AddComponentParameter(15, "LabelCssClass", LabelCssClass);
        __builder.AddComponentParameter(16, "PosicaoTitulo", PosicaoTitulo);
        __builder.AddComponentParameter(17, "Hidden", Hidden);
        __builder.AddComponentParameter(18, "HiddenStyle", HiddenStyle);
        // The list markup is handed to the layout as its `ChildContent` fragment, so it is
        // rendered inside the layout's fieldset.
        __builder.AddAttribute(19, "ChildContent", new RenderFragment(RenderFileList));
        __builder.CloseComponent();
    }

    private void RenderFileList(RenderTreeBuilder builder)
    {
        var files = ResolvedFiles;

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "id", ListId);
        // `ComponenteFilho` is emitted verbatim for client-side use.
        builder.AddAttribute(22, "data-toggle-ids", ComponenteFilho);
        // Splatted after `id` and `data-toggle-ids`, so same-named entries in
        // `AdditionalAttributes` take precedence.
        builder.AddMultipleAttributes(23, AdditionalAttributes);

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "list-group");

        // Only the message is added here; the loop below then adds nothing.
        if (files.Count == 0)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "list-group-item text-secondary");
            builder.AddContent(28, Localizer.Get("filelist.empty", "Nenhum arquivo disponivel."));
            builder.CloseElement();
        }

        foreach (var file in files)
        {
            builder.OpenElement(29, "a");
            builder.AddAttribute(30, "class", "list-group-item list-group-item-action d-flex justify-content-between align-items-center");
            builder.AddAttribute(31, "href", ResolveFileUrl(file.Path));
            builder.AddAttribute(32, "target", "_blank");
            // A link opened in a new tab gets neither `window.opener` nor a referrer.
            builder.AddAttribute(33, "rel", "noopener noreferrer");

            builder.OpenElement(34, "span");
            builder.AddContent(35, file.Name);
            builder.CloseElement();

            // Typed entries always carry a formatted size, while string entries have one only when
            // written as "name|size".
            if (MostrarTamanho && !string.IsNullOrWhiteSpace(file.Size))
            {
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "badge text-bg-secondary rounded-pill");
                builder.AddContent(38, file.Size);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private IReadOnlyList<FileEntry> ResolveFiles()
    {
        // Typed input wins even when empty, in which case `Arquivos` is not consulted at all.
        if (ArquivosTipados is not null)
        {
            return ArquivosTipados.Select(ToEntry).ToArray();
        }

        if (Arquivos is IEnumerable<FSStoredFile> typedSource)
        {
            return typedSource.Select(ToEntry).ToArray();
        }

        // Null, blank text or any other object type yields no entries.
        if (Arquivos is not string raw || string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<FileEntry>();
        }

        // Example: "a.pdf|12 KB; b.png , ;c.txt" splits into "a.pdf|12 KB", "b.png" and "c.txt",
        // with blank pieces dropped. Each piece then splits at its first '|', giving entries
        // (a.pdf, "12 KB"), (b.png, "") and (c.txt, ""), where path and name are the same text. A
        // piece with nothing before '|' is dropped.
        return raw
            .Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => item.Split('|', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]))
            .Select(parts => new FileEntry(
                parts[0],
                parts[0],
                parts.Length > 1 ? parts[1] : string.Empty))
            .ToArray();
    }

    /// <summary>
    /// Resolves the base first and then resolves the path against it; a failure at either step
    /// yields "#".
    /// </summary>
    private string ResolveFileUrl(string path)
    {
        var baseUrl = FSUrlSecurity.ResolveLocalUrl(BasePath);
        if (baseUrl is null)
        {
            return "#";
        }

        // Prefixes '/' when `BasePath`, ignoring leading whitespace, starts with one, so the base
        // passed on below begins with '/'.
        if (BasePath.TrimStart().StartsWith('/'))
        {
            baseUrl = "/" + baseUrl;
        }

        return FSUrlSecurity.ResolveLocalUrl(path, baseUrl) ?? "#";
    }

    /// <summary>
    /// The link path is `file.Id`, so typed entries build their URLs from the id alone.
    /// </summary>
    private static FileEntry ToEntry(FSStoredFile file)
    {
        return new FileEntry(
            file.Id,
            file.Name,
            FormatSize(file.Length));
    }

    /// <summary>
    /// Sizes under 1 MiB are shown in KB and larger ones in MB, with one decimal in the current
    /// culture. For example, 1536 becomes "1.5 KB", 1048576 becomes "1.0 MB", and a negative size
    /// is clamped to "0.0 KB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024 * 1024)
        {
            return $"{Math.Max(0, bytes) / 1024d:N1} KB";
        }

        return $"{bytes / 1024d / 1024d:N1} MB";
    }
}
