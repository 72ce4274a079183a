/*
 * Renders one grid cell's file slot as a Blazor component. It shows the linked file's name,
 * preview and remove buttons, a file input and status messages, and reports the stored file id
 * back through ValueChanged. OnParametersSetAsync matches Value against the storage listing,
 * UploadAsync saves a new file through FSGridFileUpload.SaveAsync and raises BusyChanged around
 * the work, UnlinkAsync drops the link, and PreviewAsync opens a sandboxed iframe modal. Every
 * storage access goes through ScopeAsync. After each render a JS helper switches drag-and-drop on
 * the wrapper div on or off, and disposal switches it off if it was on.
 */
using MIVEMEX.Core.Files;
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Upload de arquivo de um slot do grid com opções por coluna.
/// O arquivo físico é escrito no IFSFileStorage da pasta resolvida em tempo
/// de salvamento (UploadBasePath ou IFSUploadContextResolver); Value
/// guarda o identificador retornado.
/// </summary>
public partial class FSGridUpload<TItem> : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IFSLocalizer Localizer { get; set; } = null!;
    /// <summary>
    /// Used with GetService, so an unregistered IFSUploadContextResolver or IFSFileStorage gives
    /// null instead of failing injection.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public FSGridColumn<TItem> Column { get; set; } = null!;

    /// <summary>
    /// Holds the stored file id; besides arriving as a parameter it is also written locally by
    /// UploadAsync and UnlinkAsync before ValueChanged fires.
    /// </summary>
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    /// <summary>
    /// Raised with true before an upload starts and with false in its finally block, so the parent
    /// sees a matching pair even when the save fails.
    /// </summary>
    [Parameter] public EventCallback<bool> BusyChanged { get; set; }
    [Parameter] public string? RecordLabel { get; set; }
    [Parameter] public string? LinkText { get; set; }
    /// <summary>
    /// Hides the file input, the remove button and the required-field marker; combined with
    /// Column.UploadExibirComoLink it renders the file as a clickable link instead of a plain name.
    /// </summary>
    [Parameter] public bool DisplayOnly { get; set; }

    /// <summary>
    /// Unique per instance, so the JS drop handler and the InputFile id (_dropId + "_input") only
    /// ever address this cell.
    /// </summary>
    private readonly string _dropId = $"fs-grid-drop-{Guid.NewGuid():N}";
    /// <summary>
    /// Records whether the last render enabled drag-and-drop, so DisposeAsync only calls JS to tear
    /// down what was set up.
    /// </summary>
    private bool _dropInitialized;
    /// <summary>
    /// Set by PreviewAsync when the storage returns no stream or throws; it stays set until a later
    /// preview succeeds.
    /// </summary>
    private bool _missing;
    /// <summary>
    /// While non-null, the preview modal is rendered with this URL in its iframe.
    /// </summary>
    private string? _previewUrl;
    private bool _busy;
    /// <summary>
    /// Set by a failed upload or a failed lookup; only the start of the next upload clears it.
    /// </summary>
    private bool _error;
    private FSStoredFile? _file;
    /// <summary>
    /// Key "folder|value" of the last reconciliation; when it matches, OnParametersSetAsync skips
    /// reloading the listing.
    /// </summary>
    private string? _loaded;

    /// <summary>
    /// Sequence numbers are fixed per source position so render diffs stay stable, and the repeated
    /// b-ak5zns6qa9 attribute is the CSS isolation scope that lets each element pick up the
    /// component's scoped styles.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _dropId);
        builder.AddAttribute(2, "class", "fs-grid-upload");
        builder.AddAttribute(3, "role", "group");
        // With Title "Anexo" and RecordLabel "Row 4" this gives "Anexo: Row 4"; with a null
        // RecordLabel it is just "Anexo".
        builder.AddAttribute(4, "aria-label", Column.Title + (RecordLabel == null ? "" : ": " + RecordLabel));
        builder.AddAttribute(5, "aria-busy", _busy.ToString().ToLowerInvariant());
        builder.AddAttribute(6, "b-ak5zns6qa9");

        if (_file != null && DisplayOnly && Column.UploadExibirComoLink)
        {
            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "href", "#");
            builder.AddAttribute(9, "class", "fs-grid-upload-link " + Column.AClass);
            builder.AddAttribute(10, "style", FSGridAppearance.SafeDeclarations(Column.AStyle));
            // Prevent-default stops the "#" href from navigating, and stop-propagation keeps the
            // click from reaching handlers on parent elements.
            builder.AddEventPreventDefaultAttribute(11, "onclick", true);
            builder.AddEventStopPropagationAttribute(12, "onclick", true);
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewAsync));
            builder.AddAttribute(14, "b-ak5zns6qa9");
            builder.OpenElement(15, "i");
            builder.AddAttribute(16, "class", Column.IClass);
            builder.AddAttribute(17, "style", FSGridAppearance.SafeDeclarations(Column.IStyle));
            builder.AddAttribute(18, "aria-hidden", "true");
            builder.AddAttribute(19, "b-ak5zns6qa9");
            builder.CloseElement();
            // Falls back to the file name when LinkText is null, empty or whitespace.
            builder.AddContent(20, string.IsNullOrWhiteSpace(LinkText) ? _file.Name : LinkText);
            builder.CloseElement();
        }

        // The exact complement of the link condition, so a linked file shows either the link or
        // the plain name, never both.
        if (_file != null && (!DisplayOnly || !Column.UploadExibirComoLink))
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "fs-grid-file-name text-break");
            builder.AddAttribute(23, "b-ak5zns6qa9");
            builder.AddContent(24, _file.Name);
            builder.CloseElement();
        }

        // Preview is offered whenever the cell is editable; removal additionally requires a column
        // that is not ReadOnly.
        if (_file != null && !DisplayOnly)
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "btn btn-link fs-grid-upload-preview");
            builder.AddAttribute(28, "disabled", _busy);
            builder.AddAttribute(29, "aria-label", Localizer.Get("common.preview", "Visualizar") + ": " + _file?.Name);
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewAsync));
            builder.AddAttribute(31, "b-ak5zns6qa9");
            builder.AddMarkupContent(32, "<i class=\"bi bi-eye\" aria-hidden=\"true\" b-ak5zns6qa9></i>");
            builder.CloseElement();

            if (!DisplayOnly && !Column.ReadOnly)
            {
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "type", "button");
                builder.AddAttribute(35, "class", "btn btn-link text-danger fs-grid-upload-remove");
                builder.AddAttribute(36, "disabled", _busy);
                builder.AddAttribute(37, "aria-label", Localizer.Get("filemanager.delete", "Excluir") + ": " + _file?.Name);
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UnlinkAsync));
                builder.AddAttribute(39, "b-ak5zns6qa9");
                builder.AddMarkupContent(40, "<i class=\"bi bi-trash\" aria-hidden=\"true\" b-ak5zns6qa9></i>");
                builder.CloseElement();
            }
        }

        // A hidden required select feeds browser form validation: the empty-value option is
        // selected while no file is linked, so the form is invalid, and the "file" option is
        // selected once one is.
        if (!DisplayOnly && Column.Required)
        {
            builder.OpenElement(41, "select");
            builder.AddAttribute(42, "class", "visually-hidden fs-composite-validation");
            builder.AddAttribute(43, "tabindex", "-1");
            builder.AddAttribute(44, "aria-hidden", "true");
            builder.AddAttribute(45, "required");
            builder.AddAttribute(46, "b-ak5zns6qa9");
            builder.OpenElement(47, "option");
            builder.AddAttribute(48, "value");
            builder.AddAttribute(49, "selected", _file == null);
            builder.AddAttribute(50, "b-ak5zns6qa9");
            builder.CloseElement();
            builder.OpenElement(51, "option");
            builder.AddAttribute(52, "value", "file");
            builder.AddAttribute(53, "selected", _file != null);
            builder.AddAttribute(54, "b-ak5zns6qa9");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!DisplayOnly)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "fs-local-file position-relative");
            builder.AddAttribute(57, "b-ak5zns6qa9");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "input-group");
            builder.AddAttribute(60, "b-ak5zns6qa9");
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "input-group-text");
            builder.AddAttribute(63, "b-ak5zns6qa9");
            builder.AddContent(64, Localizer["common.choose_file"]);
            builder.CloseElement();
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "form-control text-truncate");
            builder.AddAttribute(67, "aria-live", "polite");
            builder.AddAttribute(68, "b-ak5zns6qa9");
            builder.AddContent(69, _file?.Name ?? Localizer["common.no_file_chosen"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n            ");
            builder.OpenComponent<InputFile>(71);
            builder.AddComponentParameter(72, "id", _dropId + "_input");
            builder.AddComponentParameter(73, "class", "form-control fs-local-file-input");
            builder.AddComponentParameter(74, "lang", Localizer.Culture.Name);
            // Allowed extensions are joined for the accept attribute, e.g. [".pdf", ".png"]
            // becomes ".pdf,.png".
            builder.AddComponentParameter(75, "accept", string.Join(',', Column.ExtensoesPermitidas));
            // Blocks a second pick while an upload runs and any pick on a ReadOnly column.
            builder.AddComponentParameter(76, "disabled", _busy || Column.ReadOnly);
            builder.AddComponentParameter(77, "aria-label", Column.Title + ": " + Localizer["common.choose_file"]);
            builder.AddComponentParameter(78, "OnChange",
                EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (_missing)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "role", "status");
            builder.AddAttribute(81, "b-ak5zns6qa9");
            builder.AddContent(82, Localizer.Get("grid.file_missing", "Arquivo não disponível."));
            builder.CloseElement();
        }

        if (_error)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "text-danger");
            builder.AddAttribute(85, "role", "alert");
            builder.AddAttribute(86, "b-ak5zns6qa9");
            builder.AddContent(87, Localizer.Get("upload.rejected", "Arquivo rejeitado"));
            builder.CloseElement();
        }

        // Closes the wrapper; the preview modal below is a sibling, outside the drop zone and its
        // aria-busy group.
        builder.CloseElement();

        if (_previewUrl != null)
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "modal d-block fs-grid-file-preview");
            builder.AddAttribute(90, "style", "z-index:1160;background:#0008;");
            builder.AddAttribute(91, "role", "dialog");
            builder.AddAttribute(92, "aria-modal", "true");
            builder.AddAttribute(93, "aria-label", _file?.Name);
            builder.AddAttribute(94, "b-ak5zns6qa9");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "modal-dialog modal-xl");
            builder.AddAttribute(97, "b-ak5zns6qa9");
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "modal-content");
            builder.AddAttribute(100, "b-ak5zns6qa9");
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "modal-header");
            builder.AddAttribute(103, "b-ak5zns6qa9");
            builder.OpenElement(104, "h2");
            builder.AddAttribute(105, "class", "h5");
            builder.AddAttribute(106, "b-ak5zns6qa9");
            builder.AddContent(107, _file?.Name);
            builder.CloseElement();
            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "type", "button");
            builder.AddAttribute(110, "class", "btn-close");
            builder.AddAttribute(111, "aria-label", Localizer.Get("common.close", "Fechar"));
            // Clearing the URL is enough to close the modal, since the EventCallback re-renders
            // the component.
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _previewUrl = null; }));
            builder.AddAttribute(113, "b-ak5zns6qa9");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "modal-body");
            builder.AddAttribute(116, "b-ak5zns6qa9");
            builder.OpenElement(117, "iframe");
            // A valueless sandbox attribute applies every iframe restriction, so the previewed
            // content runs without scripts, forms or same-origin access.
            builder.AddAttribute(118, "sandbox");
            builder.AddAttribute(119, "title", _file?.Name);
            builder.AddAttribute(120, "src", _previewUrl);
            builder.AddAttribute(121, "style", "width:100%;height:65vh;border:0;");
            builder.AddAttribute(122, "b-ak5zns6qa9");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs after every render, not only the first, so the drop handler follows changes to
    /// DisplayOnly or Column.ReadOnly; the flag tells the script whether to enable or disable
    /// dropping.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await JS.InvokeVoidAsync("MIVEMEX_Core.gridUploadDrop", _dropId, !DisplayOnly && !Column.ReadOnly);
        _dropInitialized = !DisplayOnly && !Column.ReadOnly;
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnection exceptions are swallowed below because the JS side may already be gone
        // when the component is disposed.
        if (!_dropInitialized) return;
        try
        {
            await JS.InvokeVoidAsync("MIVEMEX_Core.gridUploadDrop", _dropId, false);
        }
        catch (Exception ex) when (ex is JSDisconnectedException or TaskCanceledException or InvalidOperationException)
        {
            // O circuito/WebView pode ser descartado antes da última limpeza.
        }
    }

    /// <summary>
    /// Only drops the link: storage is not touched, and resetting _loaded makes the next parameter
    /// pass re-reconcile against the now-null Value.
    /// </summary>
    private async Task UnlinkAsync()
    {
        if (Column.ReadOnly || DisplayOnly || _busy) return;
        _file = null;
        _previewUrl = null;
        Value = null;
        _loaded = null;
        await ValueChanged.InvokeAsync(null);
    }

    // Abre a pré-visualização (?preview=1) do arquivo; se ele sumiu do storage, sinaliza _missing.
    private async Task PreviewAsync()
    {
        // Ignored while an upload is running or when no file is linked.
        if (_file == null || _busy) return;
        // Clears any earlier URL, so a failed attempt leaves the modal closed.
        _previewUrl = null;
        try
        {
            var scope = await ScopeAsync();
            // The stream is opened only to prove the file still exists and is disposed at once; a
            // null scope also counts as missing.
            await using var stream = scope == null ? null : await scope.Storage.OpenReadAsync(_file.Id);
            _missing = stream == null;
            // If ResolveUrl returns null while the file exists, _missing stays false and no modal
            // opens; otherwise "?preview=1" is appended to the resolved URL.
            var url = _missing ? null : FSGridFileUpload.ResolveUrl(scope!.BasePath, _file.Id);
            _previewUrl = url == null ? null : url + "?preview=1";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or
                                       UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Any of these failures is shown as "file not available" and leaves the modal closed.
            _missing = true;
        }
    }

    // Resolve o contexto de pasta de forma assíncrona
    // (Column.PastaUpload define a pasta; Column.UploadBasePath define a raiz).
    private async Task<FSUploadContext?> ScopeAsync()
    {
        // A configured folder requires the resolver; without one the result is null, which preview
        // treats as missing, reconciliation as no file and upload as an error.
        if (!string.IsNullOrWhiteSpace(Column.PastaUpload))
        {
            var resolver = Services.GetService<IFSUploadContextResolver>();
            return resolver == null
                ? null
                : await resolver.ResolveAsync(Column.PastaUpload);
        }
        // Without a folder, the registered storage is wrapped with the column's base path, which
        // later feeds ResolveUrl.
        var storage = Services.GetService<IFSFileStorage>();
        return storage == null ? null : new FSUploadContext(storage, Column.UploadBasePath);
    }

    // Value chega por parâmetro: reconcilia o arquivo exibido sem
    // estado interno além da chave da última carga (apenas quando Value mudou).
    protected override async Task OnParametersSetAsync()
    {
        // Folder and value together form the key, e.g. "docs|a1", so changing either one triggers
        // a fresh lookup.
        string key = $"{Column.PastaUpload}|{Value}";
        if (_loaded == key) return;
        _loaded = key;
        // Cleared before the lookup so a stale file never shows; a blank Value ends here with
        // nothing linked.
        _file = null;
        if (string.IsNullOrWhiteSpace(Value)) return;
        try
        {
            var scope = await ScopeAsync();
            if (scope != null)
            {
                // Lists the whole folder and matches the id with ordinal equality; an id that is
                // not found leaves _file null without setting _missing or _error.
                var files = await scope.Storage.ListAsync();
                _file = files.FirstOrDefault(file => file.Id == Value);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or
                                       UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            _error = true; // pasta inválida/sumida: sinaliza erro
        }
    }

    private async Task UploadAsync(InputFileChangeEventArgs args)
    {
        // Re-entry guard: a second change event during an upload, or any change on a ReadOnly
        // column, is dropped.
        if (_busy || Column.ReadOnly) return;
        _busy = true;
        _error = false;
        await BusyChanged.InvokeAsync(true);
        try
        {
            // No storage context is reported through the same catch as a rejected file.
            var scope = await ScopeAsync() ?? throw new UnauthorizedAccessException();
            // The column's allowed extensions, size limit in KB and name prefix are handed to the
            // shared save routine; any caught exception from it shows the "rejected" message and
            // leaves the previously linked file in place.
            var stored = await FSGridFileUpload.SaveAsync(
                args.File, scope.Storage, Column.ExtensoesPermitidas,
                Column.TamanhoMaximoKB, Column.PrefixoArquivo);
            _file = stored;
            Value = stored.Id;
            _loaded = $"{Column.PastaUpload}|{Value}"; // evita recarga na própria reconciliação
            await ValueChanged.InvokeAsync(Value);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or
                                       UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            _error = true;
        }
        finally
        {
            // Runs on success and failure alike, re-enabling the input and closing the BusyChanged
            // pair.
            _busy = false;
            await BusyChanged.InvokeAsync(false);
        }
    }
}
