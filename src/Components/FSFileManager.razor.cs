/*
 * Renders a browsable, editable view of a folder tree held by a pluggable storage and gated by a
 * pluggable authorizer. Every read goes through BrowseAuthorizedAsync and every change through
 * MutateAsync plus EnsureAccessAsync, so the per-action flags, the authentication requirement, the
 * protected-name list and the authorizer are all checked before storage is touched. After a change
 * succeeds, the code reloads the current listing (_entries) and then rebuilds the tree (_tree),
 * which can reuse that listing. The UI state lives in the private fields: the current directory,
 * search text, rename and delete targets, and pending focus requests that the next render hands to
 * JavaScript.
 */
using System.Globalization;
using System.Security.Claims;
using MIVEMEX.Core.Files;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components;

public partial class FSFileManager : FSComponentBase, IAsyncDisposable
{
    [Parameter]
    public IFSFileManagerStorage? FileStorage { get; set; }

    [Parameter]
    public IFSFileManagerAuthorizer? FileAuthorizer { get; set; }

    /// <summary>
    /// The FileStorage parameter takes precedence; the inherited Storage is used only when no
    /// parameter is supplied.
    /// </summary>
    IFSFileManagerStorage EffectiveStorage => FileStorage ?? Storage;

    /// <summary>
    /// Same precedence as EffectiveStorage: the FileAuthorizer parameter wins over the inherited
    /// Authorizer.
    /// </summary>
    IFSFileManagerAuthorizer EffectiveAuthorizer => FileAuthorizer ?? Authorizer;

    /// <summary>
    /// Reloads the listing first so the tree rebuild can reuse it. It goes through
    /// InvokeAsync(StateHasChanged) so the method can be called from outside the renderer's
    /// context.
    /// </summary>
    public async Task RecarregarAsync()
    {
        await ReloadAsync();
        await LoadTreeAsync();
        await InvokeAsync(StateHasChanged);
    }

    [Parameter]
    public int ID_Componente { get; set; }

    [Parameter]
    public int IDComponentePai { get; set; }

    [Parameter]
    public string ComponenteFilho { get; set; } = null!;

    /// <summary>
    /// Only its last segment is used here, as the root label in RootDisplayName.
    /// </summary>
    [Parameter]
    public string PastaRaiz { get; set; } = "~/uploads";

    [Parameter]
    public string UrlBase { get; set; } = "/uploads/";

    [Parameter]
    public string? PastaAtual { get; set; }

    [Parameter]
    public EventCallback<string?> PastaAtualChanged { get; set; }

    /// <summary>
    /// Accepts either a separated string or a sequence of strings (see AllowedExtensions). Any
    /// other type yields an empty list, and then every upload is rejected.
    /// </summary>
    [Parameter]
    public object ExtensoesPermitidas { get; set; } = ".pdf;.png;.jpg;.jpeg;.gif;.webp;.bmp;.txt;.csv;.doc;.docx;.xls;.xlsx";

    /// <summary>
    /// When above zero, this replaces TamanhoMaximoBytes; for example, 500 gives 512000 bytes.
    /// </summary>
    [Parameter]
    public int TamanhoMaximoKB { get; set; }

    [Parameter]
    public bool PermitirUpload { get; set; } = true;

    [Parameter]
    public bool PermitirExcluir { get; set; } = true;

    [Parameter]
    public bool PermitirRenomear { get; set; } = true;

    [Parameter]
    public bool PermitirCriarPasta { get; set; } = true;

    [Parameter]
    public bool PermitirDownload { get; set; } = true;

    [Parameter]
    public bool PermitirMultiplosUploads { get; set; } = true;

    [Parameter]
    public bool PermitirUploadPasta { get; set; }

    [Parameter]
    public bool ExibirPastas { get; set; } = true;

    [Parameter]
    public bool MostrarTamanho { get; set; } = true;

    [Parameter]
    public bool MostrarData { get; set; } = true;

    [Parameter]
    public bool MostrarBreadcrumb { get; set; } = true;

    [Parameter]
    public bool MostrarAcoes { get; set; } = true;

    [Parameter]
    public bool MostrarArvore { get; set; } = true;

    [Parameter]
    public string LarguraArvore { get; set; } = "280px";

    /// <summary>
    /// Values below 1 are raised to 1 when the tree is built.
    /// </summary>
    [Parameter]
    public int ProfundidadeArvore { get; set; } = 4;

    [Parameter]
    public bool MostrarArquivosNaArvore { get; set; }

    [Parameter]
    public bool HabilitarPesquisa { get; set; } = true;

    [Parameter]
    public bool HabilitarDragDrop { get; set; } = true;

    [Parameter]
    public bool OcultarArquivosProtegidos { get; set; } = true;

    /// <summary>
    /// Matched against whole item names and path segments, case-insensitively, not against
    /// extensions.
    /// </summary>
    [Parameter]
    public string ArquivosProtegidos { get; set; } = ".keep;desktop.ini;Thumbs.db";

    /// <summary>
    /// Clamped to 1..10000 before it is passed to GetMultipleFiles.
    /// </summary>
    [Parameter]
    public int MaxArquivosUpload { get; set; } = 1000;

    [Parameter]
    public long TamanhoMaximoBytes { get; set; } = 10L * 1024 * 1024;

    [Parameter]
    public bool ExigirAutenticacaoParaAlteracoes { get; set; } = true;

    [Parameter]
    public bool PermitirConteudoAtivoUpload { get; set; }

    [Parameter]
    public string? MensagemResultado { get; set; }

    [Parameter]
    public bool ExibirDetalhesErro { get; set; }

    /// <summary>
    /// When set, it replaces UrlBase as the base for download links.
    /// </summary>
    [Parameter]
    public string? BasePath { get; set; }

    IReadOnlyList<FSFileSystemEntry> _entries = Array.Empty<FSFileSystemEntry>();
    IReadOnlyList<TreeNode> _tree = Array.Empty<TreeNode>();
    ClaimsPrincipal _user = new(new ClaimsIdentity());
    string _directory = string.Empty;
    string _search = string.Empty;
    string _newDirectory = string.Empty;
    /// <summary>
    /// Id of the entry currently being renamed; empty when no rename is open.
    /// </summary>
    string _renamingId = string.Empty;
    string _renameValue = string.Empty;
    string _message = string.Empty;
    bool _loading = true;
    bool _error;
    bool _creatingDirectory;
    bool _disposed;
    bool _deleting;
    /// <summary>
    /// Set for the whole run of a MutateAsync action, so a second mutation started meanwhile is
    /// silently dropped.
    /// </summary>
    bool _mutationBusy;
    /// <summary>
    /// Entry awaiting delete confirmation. Only one can be pending, and RequestDelete refuses a new
    /// one until this is cleared.
    /// </summary>
    FSFileSystemEntry? _pendingDelete;
    /// <summary>
    /// Element id to focus after the next render. OnAfterRenderAsync consumes it together with
    /// _pendingFocusEntry and then clears both.
    /// </summary>
    string? _pendingFocusId;
    string? _pendingFocusEntry;
    public FSFileManager()
    {
        ContainerCssClass = "mb-3 w-100";
        PosicaoTitulo = "topo";
    }

    /// <summary>
    /// The first step of a two-step delete: it only records the target. ConfirmDeleteAsync performs
    /// the deletion.
    /// </summary>
    void RequestDelete(FSFileSystemEntry entry)
    {
        if (!DependencyActive || !PermitirExcluir || _deleting || _pendingDelete is not null) return;
        _pendingDelete = entry;
    }

    void CancelDelete() => _pendingDelete = null;

    async Task ConfirmDeleteAsync()
    {
        // _deleting guards against a second confirmation while the first is still running. The
        // finally block clears the pending entry even when the delete fails.
        if (_pendingDelete is not { } entry || _deleting) return;
        _deleting = true;
        try { await DeleteAsync(entry); }
        finally { _pendingDelete = null; _deleting = false; }
    }

    string ComponentToken => ResolveComponentToken(ID_Componente);
    string ContainerId => "componente_" + ComponentToken;
    string ManagerId => "FM_" + ComponentToken;
    string FileInputId => "FM_file_" + ComponentToken;
    string SearchInputId => ManagerId + "_search";
    string FolderInputId => "FM_folder_" + ComponentToken;
    string RootDisplayName
    {
        get
        {
            // Trailing slashes and tildes are stripped before the last segment is taken, so
            // "~/uploads" gives "uploads". "~/" trims to empty, which falls back to "uploads".
            var value = Path.GetFileName(PastaRaiz.TrimEnd('/', '\\', '~'));
            return string.IsNullOrEmpty(value) ? "uploads" : value;
        }
    }

    string CurrentDisplayPath => string.IsNullOrEmpty(_directory) ? "/" : _directory;

    string TreeStyle => "--fs-file-manager-tree-width:" + FSCssSecurity.Length(LarguraArvore, "280px");

    /// <summary>
    /// A message set by this component takes priority over the MensagemResultado parameter.
    /// </summary>
    string DisplayMessage =>
        !string.IsNullOrWhiteSpace(_message)
            ? _message
            : MensagemResultado ?? string.Empty;

    string DownloadBase => BasePath ?? UrlBase;

    /// <summary>
    /// The name column is always present; the other three each add one, so all flags on gives 4.
    /// </summary>
    int ColumnCount =>
        1 +
        (MostrarTamanho ? 1 : 0) +
        (MostrarData ? 1 : 0) +
        (MostrarAcoes ? 1 : 0);

    /// <summary>
    /// Bytes passed to OpenReadStream. With the default parameters this is 10L * 1024 * 1024 =
    /// 10485760.
    /// </summary>
    long EffectiveMaxBytes => TamanhoMaximoKB > 0 ? TamanhoMaximoKB * 1024L : TamanhoMaximoBytes;

    /// <summary>
    /// Each item becomes a lowercase extension with a leading dot, so "pdf; .PNG" gives [".pdf",
    /// ".png"]. The property is recomputed on every access.
    /// </summary>
    IReadOnlyList<string> AllowedExtensions =>
        ExtensoesPermitidas switch
        {
            string text => ParseList(text),
            IEnumerable<string> values => values.Select(NormalizeExtension).ToArray(),
            _ => Array.Empty<string>()
        };

    string Accept => string.Join(',', AllowedExtensions);

    /// <summary>
    /// The webkitdirectory and directory attributes make the browser pick a whole folder.
    /// UploadFolderAsync later asks JavaScript for the relative paths by this element's id.
    /// </summary>
    IDictionary<string, object> FolderInputAttributes =>
        new Dictionary<string, object>
        {
            ["id"] = FolderInputId,
            ["aria-label"] = T("filemanager.upload_folder", "Enviar pasta"),
            ["class"] = "d-none",
            ["multiple"] = true,
            ["webkitdirectory"] = true,
            ["directory"] = true,
            ["accept"] = Accept
        };

    /// <summary>
    /// Directories are hidden only when ExibirPastas is false, and protected names only when
    /// OcultarArquivosProtegidos is true.
    /// </summary>
    IReadOnlyList<FSFileSystemEntry> VisibleEntries =>
        _entries.Where(entry =>
            (ExibirPastas || !entry.IsDirectory) &&
            (!OcultarArquivosProtegidos || !IsProtected(entry.Name))).ToArray();

    protected override async Task OnInitializedAsync()
    {
        // The user is captured once here, but EnsureAccessAsync refreshes it before every check.
        _user = (await AuthenticationStateProvider.GetAuthenticationStateAsync()).User;
        _directory = NormalizePath(PastaAtual);
        // The listing must load before the tree: LoadTreeAsync skips the tree after a listing
        // error and otherwise reuses _entries for the current directory.
        await ReloadAsync();
        await LoadTreeAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not just the first. Manager initialization happens only on the
        // first render.
        await JS.InvokeVoidAsync("MIVEMEX_Core.localizedFileInitialize", FileInputId);
        if (firstRender)
            await JS.InvokeVoidAsync("MIVEMEX_Core.fileManagerInitialize", ManagerId, FileInputId);
        if (_pendingFocusId is not null)
        {
            // The pending values are copied and cleared before the awaited call, so a render
            // triggered meanwhile does not repeat the focus request.
            var id = _pendingFocusId;
            var focusEntry = _pendingFocusEntry;
            _pendingFocusId = _pendingFocusEntry = null;
            await JS.InvokeVoidAsync("MIVEMEX_Core.fileManagerFocus", ManagerId, id, focusEntry);
        }
    }

    bool Allowed(FSFileManagerAction action, FSFileSystemEntry? entry = null) =>
        EffectiveAuthorizer.Authorize(_user, action, entry);

    /// <summary>
    /// Applies the same authentication gate as EnsureAccessAsync, but it uses the cached _user
    /// instead of re-reading the authentication state.
    /// </summary>
    bool CanMutate(FSFileManagerAction action, FSFileSystemEntry? entry = null) =>
        (!ExigirAutenticacaoParaAlteracoes || (_user.Identity?.IsAuthenticated ?? false)) &&
        Allowed(action, entry);

    async Task ReloadAsync()
    {
        _loading = true;
        _error = false;
        try
        {
            // A blank search is passed as null, so whitespace-only text lists the directory
            // normally.
            _entries = await BrowseAuthorizedAsync(_directory, string.IsNullOrWhiteSpace(_search) ? null : _search);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _error = true;
            SetError(ex, T("filemanager.unavailable", "Nao foi possivel listar os arquivos."));
        }
        finally
        {
            _loading = false;
        }
    }

    async Task LoadTreeAsync()
    {
        if (_error || !MostrarArvore)
        {
            _tree = Array.Empty<TreeNode>();
            return;
        }

        var nodes = new List<TreeNode>();
        try
        {
            // The tree always starts at the root (empty path) at depth 1, regardless of the
            // current directory.
            await AddTreeChildrenAsync(nodes, string.Empty, 1, Math.Max(1, ProfundidadeArvore));
            _tree = nodes;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidDataException)
        {
            _tree = Array.Empty<TreeNode>();
            SetError(ex, T("filemanager.unavailable", "Nao foi possivel listar os arquivos."));
        }
    }

    /// <summary>
    /// Builds a depth-first, flattened list: each directory node is followed directly by its
    /// descendants. Depth controls indentation and stops recursion once it exceeds maxDepth.
    /// </summary>
    async Task AddTreeChildrenAsync(List<TreeNode> nodes, string directory, int depth, int maxDepth)
    {
        if (depth > maxDepth)
            return;

        // The already loaded listing is reused only when it is current for this exact directory:
        // no error and no search filter applied. Every other directory is browsed again, with
        // authorization.
        var entries = !_error && directory == _directory && string.IsNullOrWhiteSpace(_search)
            ? _entries
            : await BrowseAuthorizedAsync(directory);

        foreach (var entry in entries)
        {
            if (!entry.IsDirectory && !MostrarArquivosNaArvore)
                continue;

            if (OcultarArquivosProtegidos && IsProtected(entry.Name))
                continue;

            // A directory node navigates into itself; a file node navigates to the folder that
            // contains it.
            var path = entry.IsDirectory ? Join(entry.Directory, entry.Name) : directory;
            nodes.Add(new TreeNode(entry, path, depth));

            if (entry.IsDirectory)
                await AddTreeChildrenAsync(nodes, path, depth + 1, maxDepth);
        }
    }

    /// <summary>
    /// Path segments "." and ".." are removed by NormalizePath, so navigation never climbs above
    /// the root. The parent is notified through PastaAtualChanged. The tree is not rebuilt here
    /// because it is always rooted at the top.
    /// </summary>
    async Task NavigateAsync(string path)
    {
        _directory = NormalizePath(path);
        PastaAtual = _directory;
        _search = string.Empty;
        await PastaAtualChanged.InvokeAsync(PastaAtual);
        await ReloadAsync();
        _pendingFocusId = SearchInputId;
    }

    /// <summary>
    /// The key event arguments are ignored; each keystroke reloads using whatever is currently
    /// bound to _search.
    /// </summary>
    async Task SearchAsync(KeyboardEventArgs _) => await ReloadAsync();

    async Task ClearSearchAsync()
    {
        _search = string.Empty;
        await ReloadAsync();
    }

    void ToggleCreateDirectory()
    {
        // Any half-typed name is discarded in both directions. Focus moves to the new-folder input
        // when the form opens and back to search when it closes.
        _creatingDirectory = !_creatingDirectory;
        _newDirectory = string.Empty;
        _pendingFocusId = _creatingDirectory ? ManagerId + "_new" : SearchInputId;
    }

    Task CreateDirectoryAsync() => MutateAsync(async () =>
    {
        if (!DependencyActive) return;
        try
        {
            // Access is checked against a synthetic entry for the current directory, because the
            // new folder does not exist yet.
            await EnsureAccessAsync(FSFileManagerAction.CreateDirectory, DirectoryEntry(_directory), PermitirCriarPasta);
            if (IsProtected(_newDirectory)) throw new UnauthorizedAccessException();
            await EffectiveStorage.CreateDirectoryAsync(_newDirectory, _directory);
            // Toggling here closes the form and moves focus back to search, but only after storage
            // has accepted the folder.
            ToggleCreateDirectory();
            await ReloadAsync();
            await LoadTreeAsync();
        }
        catch (FSFileManagerNameConflictException)
        {
            _message = T("filemanager.exists", "Já existe um item com esse nome.");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            SetError(ex, T("filemanager.mkdir_failed", "Nao foi possivel criar a pasta."));
        }
    });

    Task UploadAsync(InputFileChangeEventArgs args) =>
        UploadFilesAsync(args, false);

    Task UploadFolderAsync(InputFileChangeEventArgs args) =>
        UploadFilesAsync(args, true);

    Task UploadFilesAsync(InputFileChangeEventArgs args, bool folder) => MutateAsync(async () =>
    {
        // Throwing here, instead of returning, makes MutateAsync show the access-denied message.
        if (!DependencyActive || !PermitirUpload || (folder && !PermitirUploadPasta)) throw new UnauthorizedAccessException();
        var directory = _directory;
        try
        {
            await EnsureAccessAsync(FSFileManagerAction.Upload, DirectoryEntry(directory), PermitirUpload);
            // With multiple uploads off and a single-file pick, only args.File is used. Folder
            // uploads always take the multi-file path.
            IReadOnlyList<IBrowserFile> files = PermitirMultiplosUploads || folder
                ? args.GetMultipleFiles(Math.Clamp(MaxArquivosUpload, 1, 10000))
                : new[] { args.File };
            // The relative paths come from JavaScript and must line up one-to-one with files by
            // index. A count mismatch aborts the whole batch.
            var paths = folder
                ? await JS.InvokeAsync<string[]>("MIVEMEX_Core.fileManagerRelativePaths", FolderInputId)
                : files.Select(file => file.Name).ToArray();
            if (paths.Length != files.Count) throw new InvalidDataException("Upload metadata mismatch.");
            var validated = files.Select((file, index) =>
                FSFileManagerUploadPath.Validate(paths[index], file.Name)).ToArray();
            for (var i = 0; i < files.Count; i++)
            {
                var file = files[i];
                // A file with a rejected extension or active content is skipped with a message,
                // and the remaining files are still processed.
                if (!ActiveContentAllowed(file.Name) || !AllowedExtensions.Contains(NormalizeExtension(Path.GetExtension(file.Name)), StringComparer.OrdinalIgnoreCase))
                {
                    _message = T("filemanager.extension_denied", "Extensao nao permitida.");
                    continue;
                }
                // One protected segment anywhere in a relative path aborts the rest of the batch.
                // Files saved earlier in the loop stay saved.
                if (validated[i].Split('/').Any(IsProtected)) throw new UnauthorizedAccessException();
                // Reading more than EffectiveMaxBytes fails. The IOException this produces ends in
                // the upload_failed message.
                await using var stream = file.OpenReadStream(EffectiveMaxBytes);
                await using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                buffer.Position = 0;
                var target = directory;
                // Every segment except the file name is a folder to ensure. For "docs/sub/a.pdf"
                // uploaded into "x", this checks or creates "x/docs" and then "x/docs/sub"
                // (matching case-insensitively) and saves into "x/docs/sub".
                foreach (var part in validated[i].Split('/').SkipLast(1))
                {
                    if (!(await BrowseAuthorizedAsync(target)).Any(entry =>
                        entry.IsDirectory && entry.Name.Equals(part, StringComparison.OrdinalIgnoreCase)))
                    {
                        await EnsureAccessAsync(FSFileManagerAction.CreateDirectory,
                            DirectoryEntry(Join(target, part)), PermitirCriarPasta);
                        await EffectiveStorage.CreateDirectoryAsync(part, target);
                    }
                    target = Join(target, part);
                }
                // Upload permission is checked again against the final target folder, which can
                // differ from the directory checked at the start.
                await EnsureAccessAsync(FSFileManagerAction.Upload,
                    new FSFileSystemEntry(string.Empty, file.Name, false, target, file.Size, DateTimeOffset.MinValue, file.ContentType), PermitirUpload);
                await EffectiveStorage.SaveInDirectoryAsync(file.Name, file.ContentType, buffer, target);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Rethrown so MutateAsync reports access denied. The reload below is skipped in that
            // case.
            throw;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            SetError(ex, T("filemanager.upload_failed", "Nao foi possivel enviar o arquivo."));
        }
        await ReloadAsync();
        await LoadTreeAsync();
    });

    async Task OpenFolderPickerAsync() => await JS.InvokeVoidAsync("MIVEMEX_Core.click", FolderInputId);

    /// <summary>
    /// Only one row can be in rename mode at a time; starting another rename replaces _renamingId.
    /// </summary>
    void BeginRename(FSFileSystemEntry entry)
    {
        _renamingId = entry.Id;
        _renameValue = entry.Name;
        _pendingFocusId = ManagerId + "_rename";
    }

    void CancelRename()
    {
        // Remembers which entry was being renamed so that focus can return to its row after the
        // next render.
        _pendingFocusEntry = _renamingId;
        _pendingFocusId = SearchInputId;
        _renamingId = _renameValue = string.Empty;
    }

    Task RenameAsync(FSFileSystemEntry entry) => MutateAsync(async () =>
    {
        if (!DependencyActive) return;
        try
        {
            // The entry is re-read from storage by Id, so changes are never applied to a stale UI
            // copy. It throws if the entry is gone or no longer visible to the user.
            entry = await CurrentEntryAsync(entry);
            await EnsureAccessAsync(FSFileManagerAction.Rename, entry, PermitirRenomear);
            // The new name goes through the same protected-name and active-content rules as
            // uploads.
            if (IsProtected(_renameValue) || !ActiveContentAllowed(_renameValue))
                throw new UnauthorizedAccessException();
            await EffectiveStorage.RenameAsync(entry.Id, _renameValue);
            CancelRename();
            await ReloadAsync();
            await LoadTreeAsync();
        }
        catch (FSFileManagerNameConflictException)
        {
            _message = T("filemanager.exists", "Já existe um item com esse nome.");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            SetError(ex, T("filemanager.rename_failed", "Nao foi possivel renomear o item."));
        }
    });

    Task DeleteAsync(FSFileSystemEntry entry) => MutateAsync(async () =>
    {
        if (!DependencyActive) return;
        try
        {
            entry = await CurrentEntryAsync(entry);
            await EnsureAccessAsync(FSFileManagerAction.Delete, entry, PermitirExcluir);
            await EffectiveStorage.DeleteEntryAsync(entry.Id);
            await ReloadAsync();
            await LoadTreeAsync();
        }
        catch (IOException ex)
        {
            SetError(ex, T("filemanager.delete_failed", "A pasta precisa estar vazia para ser excluida."));
        }
    });

        /// <summary>
        /// The upload is allowed by the component flag or by a registered FSUploadPolicy; a missing
        /// option counts as false.
        /// </summary>
        bool ActiveContentAllowed(string name) =>
            FSActiveContentPolicy.Allows(name, PermitirConteudoAtivoUpload,
                (Services.GetService(typeof(IOptions<FSUploadPolicy>)) as IOptions<FSUploadPolicy>)?.Value.AllowActiveContent == true);

    FSFileSystemEntry DirectoryEntry(string path) =>
        new("dir:" + path, Path.GetFileName(path), true, path, 0, DateTimeOffset.MinValue);

    /// <summary>
    /// Browse and Download are treated as reads and skip the mutation rules. Every action still
    /// needs its enabled flag and the authorizer's consent. Mutations also fail on an inactive
    /// dependency, on a missing login when authentication is required, or on an entry whose name or
    /// any directory segment is protected.
    /// </summary>
    async Task EnsureAccessAsync(FSFileManagerAction action, FSFileSystemEntry? entry, bool enabled = true)
    {
        _user = (await AuthenticationStateProvider.GetAuthenticationStateAsync()).User;
        var mutation = action != FSFileManagerAction.Browse && action != FSFileManagerAction.Download;
        if (!enabled || (mutation && (!DependencyActive || (ExigirAutenticacaoParaAlteracoes && _user.Identity?.IsAuthenticated != true ||
            (entry is not null && (IsProtected(entry.Name) || entry.Directory.Split('/').Any(IsProtected)))))) ||
            !EffectiveAuthorizer.Authorize(_user, action, entry))
            throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// Two layers apply: the folder itself must be browsable, and then each returned entry is
    /// filtered individually through the authorizer.
    /// </summary>
    async Task<IReadOnlyList<FSFileSystemEntry>> BrowseAuthorizedAsync(string path, string? search = null)
    {
        await EnsureAccessAsync(FSFileManagerAction.Browse, DirectoryEntry(path));
        return (await EffectiveStorage.BrowseAsync(path, search)).Where(entry => EffectiveAuthorizer.Authorize(_user, FSFileManagerAction.Browse, entry)).ToArray();
    }

    async Task<FSFileSystemEntry> CurrentEntryAsync(FSFileSystemEntry entry) =>
        (await BrowseAuthorizedAsync(entry.Directory)).FirstOrDefault(current => current.Id == entry.Id)
        ?? throw new UnauthorizedAccessException();

    /// <summary>
    /// Wraps every change: it is ignored when another change is running or the component is
    /// disposed, clears the old message, and turns any UnauthorizedAccessException into a localized
    /// message.
    /// </summary>
    async Task MutateAsync(Func<Task> action)
    {
        if (_mutationBusy || _disposed) return;
        _mutationBusy = true;
        _message = string.Empty;
        try { await action(); }
        catch (UnauthorizedAccessException) { _message = T("filemanager.access_denied", "Operação não autorizada."); }
        finally { _mutationBusy = false; }
    }

    /// <summary>
    /// Raw exception text is shown only when ExibirDetalhesErro is on; otherwise the supplied
    /// localized text is used.
    /// </summary>
    void SetError(Exception exception, string safe) =>
        _message = ExibirDetalhesErro ? exception.Message : safe;

    string T(string key, string fallback) => Localizer.Get(key, fallback);

    string TreeNodeClass(string path) =>
        "fs-file-manager__tree-node" +
        (string.Equals(_directory, path, StringComparison.OrdinalIgnoreCase) ? " active" : string.Empty);

    /// <summary>
    /// Falls back to "#" when either resolution yields no string. A leading slash on DownloadBase
    /// is put back in front of the resolved base before the id is resolved against it.
    /// </summary>
    string FileUrl(string id) =>
        FSUrlSecurity.ResolveLocalUrl(DownloadBase) is string base_ &&
        FSUrlSecurity.ResolveLocalUrl(id, (DownloadBase.TrimStart().StartsWith('/') ? "/" : string.Empty) + base_) is string resolved
            ? resolved
            : "#";

    /// <summary>
    /// The list is parsed again on every call and compared case-insensitively with the whole name.
    /// </summary>
    bool IsProtected(string name) =>
        ParseRawList(ArquivosProtegidos).Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Yields each segment with its cumulative path, so "a/b" gives ("a", "a") and then ("b",
    /// "a/b").
    /// </summary>
    IEnumerable<(string Name, string Path)> Breadcrumbs()
    {
        var path = string.Empty;
        foreach (var part in _directory.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            path = Join(path, part);
            yield return (part, path);
        }
    }

    /// <summary>
    /// Backslashes become slashes, and empty, "." and ".." segments are dropped, so "a\..\b/./c"
    /// becomes "a/b/c".
    /// </summary>
    static string NormalizePath(string? path) =>
        string.Join('/', (path ?? string.Empty).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => part != "." && part != ".."));

    static string Join(string left, string right) => string.IsNullOrEmpty(left) ? right : left + "/" + right;

    static string[] ParseList(string value) => ParseRawList(value).Select(NormalizeExtension).ToArray();

    /// <summary>
    /// Both ';' and ',' separate items; blanks are trimmed and empty items dropped.
    /// </summary>
    static string[] ParseRawList(string value) =>
        value.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    static string NormalizeExtension(string value) =>
        value.StartsWith('.') ? value.ToLowerInvariant() : "." + value.ToLowerInvariant();

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB. 1536 gives "1.5
    /// KB"; 500 stays "500 B" with no decimals. Negative sizes show as 0.
    /// </summary>
    static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return value.ToString(index == 0 ? "0" : "0.##", CultureInfo.InvariantCulture) + " " + units[index];
    }

    static string FileIcon(string name) =>
        Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".pdf" => "bi-file-earmark-pdf text-danger",
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp" => "bi-file-earmark-image text-primary",
            ".doc" or ".docx" => "bi-file-earmark-word text-primary",
            ".xls" or ".xlsx" or ".csv" => "bi-file-earmark-excel text-success",
            ".zip" or ".rar" or ".7z" => "bi-file-earmark-zip text-secondary",
            ".txt" or ".md" => "bi-file-earmark-text text-secondary",
            _ => "bi-file-earmark text-secondary"
        };

    /// <summary>
    /// Can be called more than once; only the first call reaches JavaScript. A disconnected circuit
    /// or unavailable JS runtime is ignored during teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        try { await JS.InvokeVoidAsync("MIVEMEX_Core.fileManagerDispose", ManagerId); }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Path is the folder a click navigates to, and Depth starts at 1 for root children.
    /// </summary>
    sealed record TreeNode(FSFileSystemEntry Entry, string Path, int Depth);
}
