/*
 * A Blazor upload field that renders a file picker inside a validated field layout, along with an
 * optional drop zone, a progress bar, an error list and a stored-file list with preview and
 * delete, plus a preview modal. Picked browser files stay pending until UploadAsync reads each one
 * into memory in 64 KB chunks and saves it through the resolved storage scope. NotifyFilesAsync
 * then pushes the new Arquivos and the semicolon-joined ValoresComponente back to the parent.
 * OnParametersSetAsync rebuilds Arquivos from an ID list by matching it against what the resolved
 * storage lists. Every accepted parameter change increments _stateVersion, and each async
 * operation captures that value and drops its results once it no longer matches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MIVEMEX.Core.Files;
using MIVEMEX.Core.Forms;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MIVEMEX.Core.Components;

public class FSUpload : FSComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used only in ResolveScopeAsync, to look up an optional IFSUploadContextResolver when
    /// ChaveContexto is non-blank.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IFSLocalizer Localizer { get; set; } = default!;
    /// <summary>
    /// Default storage, used whenever ChaveContexto is empty or whitespace.
    /// </summary>
    [Inject] private IFSFileStorage Storage { get; set; } = default!;
    /// <summary>
    /// Upload, delete, hydration and RejectScope replace this list rather than change it in place.
    /// It also decides HasValue, which drives the required checks and the CSS classes.
    /// </summary>
    [Parameter] public IReadOnlyList<FSStoredFile> Arquivos { get; set; } = Array.Empty<FSStoredFile>();
    /// <summary>
    /// Entries go through NormalizeExtension before matching, so "pdf" and ".PDF" both allow files
    /// ending in ".pdf". The same list builds the accept attribute.
    /// </summary>
    [Parameter] public IReadOnlyList<string> ExtensoesPermitidas { get; set; } = [".pdf"];
    /// <summary>
    /// Applies only when TamanhoMaximoKB is zero or negative. The default is 10 × 1024 × 1024 =
    /// 10,485,760 bytes.
    /// </summary>
    [Parameter] public long TamanhoMaximoBytes { get; set; } = 10 * 1024 * 1024;
    [Parameter] public bool MostrarBarraProgresso { get; set; } = true;
    [Parameter] public bool MostrarPreviewArquivos { get; set; } = true;
    [Parameter] public bool VisualizarEmModal { get; set; } = true;
    [Parameter] public bool HabilitarExclusao { get; set; } = true;
    /// <summary>
    /// Base for preview URLs when no context is set. A resolved context's BasePath replaces it
    /// through _contextBasePath.
    /// </summary>
    [Parameter] public string BasePath { get; set; } = "/_mivemex/files/";

    /// <summary>
    /// Cleared at the start of each upload, delete and hydration and at each new selection. Shown
    /// as an alert list and passed out in FSUploadCompletion.
    /// </summary>
    private readonly List<string> _errors = [];
    /// <summary>
    /// Files picked but not yet saved. After an upload, only the files rejected in that run are
    /// left here.
    /// </summary>
    private IReadOnlyList<IBrowserFile> _pendingFiles = Array.Empty<IBrowserFile>();
    private FSUploadProgress _progress = new(0, 0, 0, 0, FSUploadPhase.Reading);
    /// <summary>
    /// Environment.TickCount64 value at the last progress publish, used by the 100 ms throttle.
    /// </summary>
    private long _lastProgressRender;
    private bool _busy;
    private bool _parametersInitialized;
    /// <summary>
    /// True while the change callbacks run. The parent's rerender can re-enter OnParametersSetAsync
    /// during that time, and this flag makes that pass return at once.
    /// </summary>
    private bool _notifying;
    /// <summary>
    /// Set the first time the parent supplies ValoresComponente and never reset. From then on, that
    /// string rather than the typed Arquivos decides which IDs get hydrated.
    /// </summary>
    private bool _hasSerializedParameter;
    /// <summary>
    /// False while hydration is running and after a scope is rejected. It disables the input, the
    /// send button and the handlers. Only a successful hydration sets it back to true.
    /// </summary>
    private bool _storageReady = true;
    /// <summary>
    /// Snapshots from the last accepted parameter pass, compared in OnParametersSetAsync to skip
    /// passes where nothing changed.
    /// </summary>
    private string? _lastContext;
    private string? _lastValue;
    private string? _lastTypedValue;
    /// <summary>
    /// Base path of the resolved context. It is null when no context key is set, so ResolveFileUrl
    /// falls back to BasePath.
    /// </summary>
    private string? _contextBasePath;
    /// <summary>
    /// Incremented on each accepted parameter change. Async work compares its captured copy after
    /// every await and abandons its results when the two differ.
    /// </summary>
    private int _stateVersion;
    /// <summary>
    /// Holds the result of the JS drag/drop setup, so setup is retried until it succeeds and
    /// uploadDispose runs only after it did.
    /// </summary>
    private bool _dragInitialized;
    /// <summary>
    /// A non-null value opens the preview modal, but only when VisualizarEmModal is true.
    /// </summary>
    private FSStoredFile? _previewFile;

    /// <summary>
    /// Renders three siblings in order: an FSFormValidation bridge that reports FormValidationError
    /// for the bound expression, an FSFieldLayout that hosts BuildUploadContent as ChildContent,
    /// and the preview modal when one is open. Sequence numbers are fixed literals and should stay
    /// constant per source position so the renderer can diff them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FSFormValidation>(0);
        builder.AddComponentParameter(1, "Owner", this);
        builder.AddComponentParameter(2, "FieldName", nameof(ValoresComponente));
        // Uses the string expression when one is given and otherwise the typed list expression.
        // The cast gives both operands of ?? the common LambdaExpression type.
        builder.AddComponentParameter(3, "Expression", (LambdaExpression?)ValoresComponenteExpression ?? ArquivosExpression);
        builder.AddComponentParameter(4, "Value", Arquivos);
        builder.AddComponentParameter(5, "Error", FormValidationError);
        builder.AddComponentParameter(6, "Active", DependencyActive);
        builder.CloseComponent();

        builder.OpenComponent<FSFieldLayout>(8);
        builder.AddComponentParameter(9, "DependencyToken", FieldDependencyToken);
        builder.AddComponentParameter(10, "DependencyChildren", FieldDependencyChildren);
        builder.AddComponentParameter(11, "DependencyValues", FieldDependencyValues);
        builder.AddComponentParameter(12, "DependencyResponse", FieldDependencyResponse);
        builder.AddComponentParameter(13, "DependencyEnabled", (bool?)DependencyActive);
        // Dependency toggles from the layout come back through SetDependencyActiveAsync. The
        // select, upload and delete handlers then check DependencyActive before doing anything.
        builder.AddComponentParameter(14, "DependencyChanged", EventCallback.Factory.Create<bool>(this, SetDependencyActiveAsync));
        builder.AddComponentParameter(15, "Id", InputId);
        builder.AddComponentParameter(16, "ContainerId", ContainerId);
        builder.AddComponentParameter(17, "IDComponentePai", IDComponentePai);
        builder.AddComponentParameter(18, "TextoComponente", TextoComponente);
        builder.AddComponentParameter(19, "Obrigatoria", Obrigatoria);
        builder.AddComponentParameter(20, "ContainerCssClass", ContainerCssClass);
        builder.AddComponentParameter(21, "RowCssClass", RowCssClass);
        builder.AddComponentParameter(22, "LabelColumnCssClass", LabelColumnCssClass);
        builder.AddComponentParameter(23, "InputColumnCssClass", InputColumnCssClass);
        builder.AddComponentParameter(24, "LabelCssClass", LabelCssClass);
        builder.AddComponentParameter(25, "PosicaoTitulo", PosicaoTitulo);
        builder.AddComponentParameter(26, "Hidden", Hidden);
        builder.AddComponentParameter(27, "HiddenStyle", HiddenStyle);
        builder.AddAttribute(28, "ChildContent", new RenderFragment(BuildUploadContent));
        builder.CloseComponent();

        // The close button's callback sets _previewFile to null, and the rerender that follows the
        // EventCallback removes the whole modal.
        if (_previewFile is not null && VisualizarEmModal)
        {
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "modal fade show d-block");
            builder.AddAttribute(162, "id", ModalId);
            builder.AddAttribute(163, "tabindex", "-1");
            builder.AddAttribute(164, "role", "dialog");
            builder.AddAttribute(165, "aria-modal", "true");
            builder.AddAttribute(166, "aria-labelledby", ModalTitleId);
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "modal-dialog modal-xl modal-dialog-centered modal-dialog-scrollable");
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "modal-content");

            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "modal-header");
            builder.OpenElement(173, "h5");
            builder.AddAttribute(174, "class", "modal-title");
            builder.AddAttribute(175, "id", ModalTitleId);
            builder.AddContent(176, _previewFile.Name);
            builder.CloseElement();
            builder.OpenElement(177, "button");
            builder.AddAttribute(178, "type", "button");
            builder.AddAttribute(179, "class", "btn-close");
            builder.AddAttribute(180, "aria-label", Localizer["common.close"]);
            builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _previewFile = null; }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "class", "modal-body");
            builder.OpenElement(185, "iframe");
            builder.AddAttribute(186, "title", _previewFile.Name);
            // ResolveFileUrl returns "#" when the base or file URL cannot be resolved, so the
            // iframe then points at the current page anchor.
            builder.AddAttribute(187, "src", ResolveFileUrl(_previewFile));
            builder.AddAttribute(188, "class", "w-100 border-0");
            builder.AddAttribute(189, "style", "min-height:65vh;");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The backdrop is a sibling rendered after the dialog, not a child of it.
            builder.AddMarkupContent(190, "<div class=\"modal-backdrop fade show\"></div>");
        }
    }

    /// <summary>
    /// Builds the picker column, the optional send-button column, the progress block, the error
    /// list and the stored-file list. The picker's localized texts for the empty state and for
    /// several selected files are carried in data attributes.
    /// </summary>
    private void BuildUploadContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "id", UploadFormId);
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "row g-2 align-items-start");

        builder.OpenElement(33, "div");
        // With auto upload the picker spans the full row. Otherwise it takes 8 columns, leaving 4
        // for the send button.
        builder.AddAttribute(34, "class", HabilitarUploadAutomatico ? "col-12" : "col-md-8");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "data-fs-standalone-file");
        builder.AddAttribute(37, "data-empty", Localizer["common.no_file_chosen"]);
        builder.AddAttribute(38, "data-many", Localizer["common.files_selected"]);
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "input-group");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "input-group-text");
        builder.AddContent(43, Localizer[HabilitarMultiplo ? "common.choose_files" : "common.choose_file"]);
        builder.CloseElement();
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "form-control text-truncate");
        builder.AddAttribute(46, "data-fs-file-label");
        builder.AddAttribute(47, "aria-live", "polite");
        builder.AddContent(48, Localizer["common.no_file_chosen"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<InputFile>(50);
        builder.AddComponentParameter(51, "id", InputId);
        builder.AddComponentParameter(52, "name", InputId);
        builder.AddComponentParameter(53, "class", InputCssClass);
        builder.AddComponentParameter(54, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, SelectFilesAsync));
        // Blocks new selections while an upload or delete is running or while the storage scope is
        // unavailable.
        builder.AddComponentParameter(55, "disabled", _busy || !_storageReady);
        builder.AddComponentParameter(56, "aria-label", ResolvedAriaLabel);
        builder.AddComponentParameter(57, "multiple", HabilitarMultiplo);
        builder.AddComponentParameter(58, "accept", Accept);
        builder.AddComponentParameter(59, "data-toggle-ids", ComponenteFilho);
        builder.AddComponentParameter(60, "lang", Localizer.Culture.Name);
        // Required only while nothing is stored, so a field that already holds a file passes the
        // browser's required check even though the input itself is empty.
        builder.AddComponentParameter(61, "required", Obrigatoria && !HasValue);
        builder.AddComponentParameter(62, "aria-describedby", FeedbackReference);
        builder.AddComponentParameter(63, "data-val-required", RequiredAttribute);
        // Caller attributes pass through SafeAdditionalAttributes, which drops the keys set above
        // so callers cannot override them.
        builder.AddMultipleAttributes(64, SafeAdditionalAttributes);
        builder.CloseComponent();
        builder.CloseElement();

        if (Obrigatoria)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "id", FeedbackId);
            builder.AddAttribute(67, "class", FeedbackCssClass);
            builder.AddContent(68, FeedbackText);
            builder.CloseElement();
        }

        if (HabilitarDragDrop)
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "id", DropId);
            builder.AddAttribute(71, "class", "border border-2 border-dashed rounded-3 p-3 mt-2 text-center text-secondary small fs-upload-dropzone");
            builder.AddMarkupContent(72, "<i class=\"bi bi-cloud-arrow-up d-block fs-3 mb-1\"></i>");
            builder.AddContent(73, Localizer.Get("upload.drop_files", "Arraste arquivos para enviar"));
            builder.CloseElement();
        }

        if (MostrarPreviewArquivos)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "id", PreviewId);
            builder.AddAttribute(76, "class", "d-flex flex-wrap gap-2 mt-2");
            // Pending files show as warning badges ahead of the stored ones, so a selection not
            // yet sent stays visible.
            foreach (var pending in _pendingFiles)
            {
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "badge text-bg-warning fs-upload-pending");
                builder.AddContent(79, pending.Name);
                builder.CloseElement();
            }
            foreach (var stored in Arquivos)
            {
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "badge text-bg-light border d-inline-flex align-items-center gap-2");
                builder.AddMarkupContent(82, "<i class=\"bi bi-file-earmark\"></i>");
                builder.AddContent(83, stored.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!HabilitarUploadAutomatico)
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "col-md-4");
            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "type", "button");
            builder.AddAttribute(88, "class", "btn btn-primary w-100 fs-upload-send");
            // Also disabled when nothing is pending, since UploadAsync returns early in that case
            // anyway.
            builder.AddAttribute(89, "disabled", _busy || !_storageReady || _pendingFiles.Count == 0);
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadAsync));
            builder.AddContent(91, Localizer["upload.send"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (MostrarBarraProgresso)
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "id", ProgressId);
            // Hidden until an upload starts: the block shows while busy or once TotalFiles is
            // above zero. The reset in SelectFilesAsync sets TotalFiles back to 0, which hides it
            // again on a new selection.
            builder.AddAttribute(94, "class", "mt-2 " + (_busy || _progress.TotalFiles > 0 ? null : "d-none"));
            builder.AddAttribute(95, "data-phase", _progress.Phase);
            builder.AddAttribute(96, "aria-label", Localizer["upload.progress"]);
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "progress");
            builder.AddAttribute(99, "style", "height:1.25rem;");
            builder.OpenElement(100, "div");
            // Turns red when the finished run recorded any error.
            builder.AddAttribute(101, "class", "progress-bar " + (_progress.HasErrors ? "bg-danger" : null));
            builder.AddAttribute(102, "role", "progressbar");
            builder.AddAttribute(103, "style", "width:" + _progress.Percent.ToString() + "%");
            builder.AddAttribute(104, "aria-valuenow", _progress.Percent);
            builder.AddAttribute(105, "aria-valuemin", "0");
            builder.AddAttribute(106, "aria-valuemax", "100");
            builder.AddContent(107, _progress.Percent);
            builder.AddContent(108, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "small");
            builder.AddAttribute(112, "role", "status");
            builder.AddContent(113, ProgressText);
            builder.AddMarkupContent(114, " — ");
            builder.AddContent(115, _progress.BytesTransferred);
            builder.AddContent(116, " / ");
            builder.AddContent(117, _progress.TotalBytes);
            builder.AddContent(118, " bytes; ");
            builder.AddContent(119, _progress.FilesCompleted);
            builder.AddContent(120, " / ");
            builder.AddContent(121, _progress.TotalFiles);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "id", ResultId);
        builder.AddAttribute(124, "class", "row g-2 mt-2");
        // The result container is always rendered, even when empty, so its id always exists in the
        // markup.
        if (_errors.Count > 0)
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "col-12 alert alert-danger");
            builder.AddAttribute(127, "role", "alert");
            foreach (var error in _errors)
            {
                builder.OpenElement(128, "div");
                builder.AddContent(129, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Each row captures its own file, so the preview and delete handlers act on that row's
        // entry even after the list is replaced.
        if (MostrarPreviewArquivos && Arquivos.Count > 0)
        {
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "id", FilesId);
            builder.AddAttribute(132, "class", "row g-2 mt-3");
            foreach (var file in Arquivos)
            {
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "col-12 fs-upload-item d-flex align-items-center gap-2");
                builder.OpenElement(135, "span");
                builder.AddAttribute(136, "class", "text-break flex-grow-1");
                builder.AddContent(137, file.Name);
                builder.CloseElement();

                var previewLabel = Localizer.Get("common.preview", "Visualizar");
                if (VisualizarEmModal)
                {
                    builder.OpenElement(138, "button");
                    builder.AddAttribute(139, "type", "button");
                    builder.AddAttribute(140, "class", "btn btn-link p-0 align-baseline fs-upload-preview-link");
                    builder.AddAttribute(141, "title", previewLabel);
                    builder.AddAttribute(142, "aria-label", previewLabel + " " + file.Name);
                    builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _previewFile = file; }));
                    builder.AddMarkupContent(144, "<i class=\"bi bi-eye\" aria-hidden=\"true\"></i>");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(145, "a");
                    builder.AddAttribute(146, "class", "btn btn-link p-0 align-baseline fs-upload-preview-link");
                    builder.AddAttribute(147, "href", ResolveFileUrl(file));
                    builder.AddAttribute(148, "target", "_blank");
                    builder.AddAttribute(149, "rel", "noopener noreferrer");
                    builder.AddAttribute(150, "title", previewLabel);
                    builder.AddAttribute(151, "aria-label", previewLabel + " " + file.Name);
                    builder.AddMarkupContent(152, "<i class=\"bi bi-eye\" aria-hidden=\"true\"></i>");
                    builder.CloseElement();
                }

                if (HabilitarExclusao)
                {
                    var deleteLabel = Localizer.Get("filemanager.delete", "Excluir");
                    builder.OpenElement(153, "button");
                    builder.AddAttribute(154, "type", "button");
                    builder.AddAttribute(155, "class", "btn btn-link text-danger p-0 fs-upload-delete");
                    builder.AddAttribute(156, "title", deleteLabel);
                    builder.AddAttribute(157, "aria-label", deleteLabel + " " + file.Name);
                    // DeleteAsync checks again that the file is still in Arquivos, so a click on a
                    // stale row does nothing.
                    builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(file)));
                    builder.AddMarkupContent(159, "<i class=\"bi bi-trash\" aria-hidden=\"true\"></i>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    [Parameter] public Expression<Func<string>>? ValoresComponenteExpression { get; set; }
    [Parameter] public Expression<Func<IReadOnlyList<FSStoredFile>>>? ArquivosExpression { get; set; }
    /// <summary>
    /// A pending selection or an upload in progress takes precedence over the required message. For
    /// example, a required field with a picked but unsent file reports "upload.pending", not
    /// "common.required". Null means valid.
    /// </summary>
    private string? FormValidationError => _busy || _pendingFiles.Count > 0
        ? Localizer.Get("upload.pending", "Conclua o envio dos arquivos antes de continuar.")
        : Obrigatoria && !HasValue ? Localizer["common.required"] : null;

    [Parameter] public int ID_Componente { get; set; }
    [Parameter] public int IDComponentePai { get; set; }
    [Parameter] public string? ComponenteFilho { get; set; }
    [Parameter, Description("IDs persistidos separados por ponto e vírgula, hidratados somente a partir dos arquivos autorizados do storage/contexto.")]
    public string? ValoresComponente { get; set; }
    [Parameter] public EventCallback<string> ValoresComponenteChanged { get; set; }
    [Parameter] public string? ChaveContexto { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<FSStoredFile>> ArquivosChanged { get; set; }
    [Parameter] public EventCallback<FSUploadCompletion> OnUploadCompleted { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<FSStoredFile>> OnClientUploadComplete { get; set; }
    [Parameter] public bool Obrigatoria { get; set; }
    /// <summary>
    /// When positive, this overrides TamanhoMaximoBytes. For example, 2048 gives 2048 × 1024 =
    /// 2,097,152 bytes.
    /// </summary>
    [Parameter] public int TamanhoMaximoKB { get; set; }
    [Parameter, Description("False: seleciona arquivos pendentes e aguarda Enviar. True: envia ao selecionar, inclusive por drag/drop. Padrão Web Forms: false.")]
    public bool HabilitarUploadAutomatico { get; set; } = false;
    [Parameter, Description("Nome acessível do campo de seleção de arquivos.")]
    public string? AriaLabel { get; set; }
    [Parameter] public bool HabilitarMultiplo { get; set; }
    [Parameter] public bool HabilitarDragDrop { get; set; }
    [Parameter] public EventCallback<FSUploadProgress> OnClientProgress { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<FSStoredFile>> OnClientDeleteComplete { get; set; }
    /// <summary>
    /// Reading and any other phase fall back to the "upload.progress" key.
    /// </summary>
    private string ProgressText => Localizer[_progress.Phase switch
    {
        FSUploadPhase.Saving => "upload.saving",
        FSUploadPhase.Completed => "upload.completed",
        FSUploadPhase.Failed => "upload.failed",
        _ => "upload.progress"
    }];

    /// <summary>
    /// Throttles non-forced publishes to one per 100 ms. For example, chunk reads at ticks 1000 and
    /// 1050 publish only once. Phase changes and per-file completions pass force so those states
    /// always show. Subscribers receive the progress value, then the rerender is queued through
    /// InvokeAsync.
    /// </summary>
    private async Task PublishProgressAsync(bool force = false)
    {
        var now = Environment.TickCount64;
        if (!force && now - _lastProgressRender < 100) return;
        _lastProgressRender = now;
        await OnClientProgress.InvokeAsync(_progress);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Every element id derives from this one token. The JS interop calls find the form, input and
    /// drop zone by these ids.
    /// </summary>
    private string ComponentToken => ResolveComponentToken(ID_Componente);
    private string ContainerId => "componente_" + ComponentToken;
    private string InputId => "UP_" + ComponentToken;
    private string UploadFormId => "uploadForm" + ComponentToken;
    private string ResultId => "resultadoUpload_" + ComponentToken;
    private string ProgressId => "progress_" + ComponentToken;
    private string PreviewId => "preview_" + ComponentToken;
    private string DropId => "drop_" + ComponentToken;
    private string FilesId => "arquivos_" + ComponentToken;
    private string ModalId => "modal_" + ComponentToken;
    private string ModalTitleId => "modal_title_" + ComponentToken;
    private string FeedbackId => InputId + "_Feedback";
    /// <summary>
    /// Points aria-describedby at the feedback div only when that div is rendered, which happens
    /// only for required fields.
    /// </summary>
    private string? FeedbackReference => Obrigatoria ? FeedbackId : null;
    private string? RequiredAttribute => Obrigatoria ? Localizer["common.required"] : null;
    /// <summary>
    /// An explicit AriaLabel wins. Otherwise a case-insensitive "aria-label" key is read from the
    /// additional attributes. It is re-applied here because SafeAdditionalAttributes filters it
    /// out. With no match, FirstOrDefault yields a default pair whose null Value gives null.
    /// </summary>
    private string? ResolvedAriaLabel
        => AriaLabel ?? AdditionalAttributes?.FirstOrDefault(attribute => string.Equals(attribute.Key, "aria-label", StringComparison.OrdinalIgnoreCase)).Value?.ToString();
    private bool HasValue => Arquivos.Count > 0;
    /// <summary>
    /// For example, a required field with no files gets "form-control w-100 fs-upload-input
    /// fs-upload-empty is-invalid". A required field with files ends in " is-valid". An optional
    /// field gets neither class.
    /// </summary>
    private string InputCssClass => "form-control w-100 fs-upload-input" + (HasValue ? string.Empty : " fs-upload-empty") + (Obrigatoria ? HasValue ? " is-valid" : " is-invalid" : string.Empty);
    private string FeedbackCssClass => HasValue ? "valid-feedback" : "invalid-feedback";
    private string FeedbackText => HasValue ? Localizer.Get("common.valid", "Valido.") : Localizer["common.required"];

    /// <summary>
    /// Multiplying by 1024L keeps the result in long, so large KB values cannot overflow int.
    /// </summary>
    private long EffectiveMaxBytes => TamanhoMaximoKB <= 0 ? TamanhoMaximoBytes : TamanhoMaximoKB * 1024L;
    /// <summary>
    /// For example, ["pdf", ".PNG"] becomes ".pdf,.png".
    /// </summary>
    private string Accept => string.Join(",", ExtensoesPermitidas.Select(NormalizeExtension));

    private static readonly HashSet<string> ReservedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "name", "class", "type", "multiple", "accept", "data-toggle-ids", "lang",
        "required", "aria-describedby", "aria-label", "data-val-required"
    };

    /// <summary>
    /// Null when there are no additional attributes. The dictionary is rebuilt on every access and
    /// keeps case-insensitive keys.
    /// </summary>
    private IReadOnlyDictionary<string, object>? SafeAdditionalAttributes
        => AdditionalAttributes?
            .Where(attribute => !ReservedAttributes.Contains(attribute.Key))
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The localized file setup runs after every render, not just the first. Drag/drop setup is
    /// retried each render until the JS call reports success.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await JS.InvokeVoidAsync("MIVEMEX_Core.localizedFileInitialize", InputId);
        if (HabilitarDragDrop && !_dragInitialized)
            _dragInitialized = await JS.InvokeAsync<bool>("MIVEMEX_Core.uploadInitialize", UploadFormId, InputId, DropId);
    }

    /// <summary>
    /// Each new selection replaces the previous pending files and resets progress. Passing
    /// int.MaxValue removes the default cap on how many files GetMultipleFiles accepts. In single
    /// mode, args.File is wrapped in a one-item list.
    /// </summary>
    private async Task SelectFilesAsync(InputFileChangeEventArgs args)
    {
        if (!DependencyActive) return;
        if (_busy || !_storageReady) return;
        _errors.Clear();
        _progress = new(0, 0, 0, 0, FSUploadPhase.Reading);
        _pendingFiles = HabilitarMultiplo ? args.GetMultipleFiles(int.MaxValue) : [args.File];
        if (HabilitarUploadAutomatico) await UploadAsync();
    }

    private async Task UploadAsync()
    {
        if (!DependencyActive) return;
        if (_busy || !_storageReady || _pendingFiles.Count == 0) return;

        _busy = true;
        _errors.Clear();
        // Captured before any await, so any parameter change during the upload can be detected.
        // processedFiles keeps the number picked, including files rejected later.
        var stateVersion = _stateVersion;
        var processedFiles = _pendingFiles.Count;
        try
        {
            var scope = await ResolveScopeAsync();
            // Returning here still runs finally, which resets _busy but skips OnUploadCompleted
            // because the version no longer matches.
            if (stateVersion != _stateVersion) return;
            if (scope is null)
            {
                RejectScope();
                return;
            }

            // Saved files are appended to a copy. Arquivos itself changes only once, after the
            // whole loop.
            var original = Arquivos.ToList();
            var selected = _pendingFiles;
            var rejected = new List<IBrowserFile>();
            // TotalBytes counts every selected file, including ones later rejected by extension,
            // whose bytes are never added to BytesTransferred.
            _progress = new(0, selected.Sum(file => file.Size), 0, selected.Count, FSUploadPhase.Reading);
            await PublishProgressAsync(true);

            foreach (var file in selected)
            {
                var extension = Path.GetExtension(file.Name);
                // Path.GetExtension keeps the dot, so "Doc.PDF" yields ".PDF" and matches ".pdf"
                // ignoring case. A name with no extension yields "" and is rejected.
                if (!ExtensoesPermitidas.Select(NormalizeExtension).Contains(extension, StringComparer.OrdinalIgnoreCase))
                {
                    rejected.Add(file);
                    _errors.Add(Localizer.Get("upload.extension_denied", "Extensao nao permitida") + ": " + file.Name);
                    continue;
                }

                try
                {
                    // Reads are capped at EffectiveMaxBytes. A larger file makes the stream throw,
                    // and the catch below turns that into a per-file rejection.
                    await using var source = file.OpenReadStream(EffectiveMaxBytes);
                    await using var buffer = new MemoryStream();
                    var chunk = new byte[64 * 1024];
                    _progress = _progress with { Phase = FSUploadPhase.Reading };
                    while (true)
                    {
                        var read = await source.ReadAsync(chunk);
                        if (read <= 0) break;
                        // Checked after each chunk read, so a context change abandons the upload
                        // part-way through a file.
                        if (stateVersion != _stateVersion) return;
                        await buffer.WriteAsync(chunk.AsMemory(0, read));
                        _progress = _progress with { BytesTransferred = _progress.BytesTransferred + read };
                        await PublishProgressAsync();
                    }
                    _progress = _progress with { Phase = FSUploadPhase.Saving };
                    await PublishProgressAsync(true);
                    // Rewinds the filled buffer so SaveAsync reads from the start.
                    buffer.Position = 0;
                    original.Add(await scope.Storage.SaveAsync(file.Name, file.ContentType, buffer));
                    if (stateVersion != _stateVersion) return;
                    _progress = _progress with { FilesCompleted = _progress.FilesCompleted + 1 };
                    await PublishProgressAsync(true);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or ArgumentException)
                {
                    rejected.Add(file);
                    _errors.Add(Localizer.Get("upload.rejected", "Arquivo rejeitado") + ": " + file.Name);
                }
            }

            if (stateVersion != _stateVersion) return;
            // Only rejected files stay pending, so they remain listed and keep FormValidationError
            // on the pending message.
            _pendingFiles = rejected;
            Arquivos = original;
            await NotifyFilesAsync();
            // Any error marks the run Failed. For example, with 3 selected files and 1 rejected,
            // the phase is Failed with HasErrors true while FilesCompleted is 2.
            _progress = _progress with { Phase = _errors.Count == 0 ? FSUploadPhase.Completed : FSUploadPhase.Failed, HasErrors = _errors.Count > 0 };
            await PublishProgressAsync(true);
            await OnClientUploadComplete.InvokeAsync(Array.AsReadOnly(Arquivos.ToArray()));
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            // RejectScope clears Arquivos and pending files and leaves _storageReady false until
            // the next successful hydration.
            if (stateVersion == _stateVersion)
            {
                RejectScope();
                _progress = _progress with { Phase = FSUploadPhase.Failed, HasErrors = true };
                await PublishProgressAsync(true);
            }
        }
        finally
        {
            // _busy is reset on every exit path. The completion event fires only while the state
            // is still current, so stale results are never reported.
            _busy = false;
            if (stateVersion == _stateVersion)
                await OnUploadCompleted.InvokeAsync(new FSUploadCompletion(
                    processedFiles,
                    _progress.FilesCompleted,
                    Array.AsReadOnly(Arquivos.ToArray()),
                    Array.AsReadOnly(_errors.ToArray())));
        }
    }

    /// <summary>
    /// Prefers the context base path. When the configured base starts with '/', a '/' is put in
    /// front of the resolved base. The file id is then resolved against it and "?preview=1" is
    /// added. Any step that resolves to null yields "#".
    /// </summary>
    private string? ResolveFileUrl(FSStoredFile file)
    {
        var basePath = _contextBasePath ?? BasePath;
        var baseUrl = FSUrlSecurity.ResolveLocalUrl(basePath);
        if (baseUrl is null) return "#";
        if (basePath.TrimStart().StartsWith('/')) baseUrl = "/" + baseUrl;
        return FSUrlSecurity.ResolveLocalUrl(file.Id, baseUrl) is { } url ? url + "?preview=1" : "#";
    }

    private async Task DeleteAsync(FSStoredFile file)
    {
        if (!DependencyActive) return;
        // Ignores the request when the file is no longer in Arquivos, for example after a context
        // change.
        if (_busy || !_storageReady || !Arquivos.Any(item => item.Id == file.Id)) return;
        var version = _stateVersion;
        _busy = true;
        _errors.Clear();
        try
        {
            var scope = await ResolveScopeAsync();
            if (version != _stateVersion) return;
            if (scope is null)
            {
                RejectScope();
                return;
            }
            // When storage reports the file as not deleted, only an error is added and the list
            // stays as it was.
            if (!await scope.Storage.DeleteAsync(file.Id))
            {
                _errors.Add(Localizer.Get("filemanager.unavailable", "Nao foi possivel localizar o arquivo."));
                return;
            }
            if (version != _stateVersion) return;
            // The filtered copy matches ids by ordinal comparison, the same rule the hydration
            // step uses.
            Arquivos = Arquivos.Where(item => !string.Equals(item.Id, file.Id, StringComparison.Ordinal)).ToArray();
            // Closes the modal if it was showing the deleted file.
            if (string.Equals(_previewFile?.Id, file.Id, StringComparison.Ordinal)) _previewFile = null;
            await NotifyFilesAsync();
            await OnClientDeleteComplete.InvokeAsync(Arquivos);
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            if (version == _stateVersion)
                _errors.Add(Localizer.Get("common.operation_failed", "Nao foi possivel concluir a operacao."));
        }
        finally { _busy = false; }
    }

    public override Task SetParametersAsync(ParameterView parameters)
    {
        // Only records whether the parent passed ValoresComponente at all, before the base class
        // assigns parameters.
        if (parameters.TryGetValue<string>(nameof(ValoresComponente), out _))
            _hasSerializedParameter = true;
        return base.SetParametersAsync(parameters);
    }

    /// <summary>
    /// Rehydrates Arquivos whenever the context key, the serialized value or the typed list differs
    /// from the last accepted pass.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_notifying) return;
        var context = ChaveContexto?.Trim() ?? string.Empty;
        var canonicalValue = SerializeFiles();
        var serializedValue = _hasSerializedParameter ? ValoresComponente : null;
        // Returns when all three snapshots match. On a pass where nothing changed, this skips
        // another storage lookup.
        if (_parametersInitialized && context == _lastContext && serializedValue == _lastValue && canonicalValue == _lastTypedValue) return;
        var contextChanged = _parametersInitialized && context != _lastContext;
        // On the first pass, with no context and no serialized value, Arquivos is kept exactly as
        // the parent passed it, with no storage lookup.
        var shouldClear = !_parametersInitialized && context.Length == 0 && serializedValue is null;
        _parametersInitialized = true;
        _lastContext = context;
        _lastValue = serializedValue;
        _lastTypedValue = canonicalValue;
        // Incrementing here invalidates any upload, delete or earlier hydration still awaiting.
        var version = ++_stateVersion;
        // The serialized value wins over the typed list. For example, " a ; b;;a" becomes ["a",
        // "b"]: entries are trimmed, blanks removed and duplicates dropped.
        var ids = (serializedValue ?? canonicalValue).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).ToArray();
        if (contextChanged)
        {
            _pendingFiles = Array.Empty<IBrowserFile>();
            _previewFile = null;
            _progress = new(0, 0, 0, 0, FSUploadPhase.Reading);
        }
        if (shouldClear) return;
        // Arquivos stays empty and storage stays not ready until the lookup finishes, so the UI
        // cannot act on stale files.
        Arquivos = Array.Empty<FSStoredFile>();
        _storageReady = false;
        _errors.Clear();
        try
        {
            var scope = await ResolveScopeAsync();
            if (version != _stateVersion) return;
            if (scope is null)
            {
                RejectScope();
                return;
            }
            // Skips the storage listing when there are no IDs.
            var authorized = ids.Length == 0 ? Array.Empty<FSStoredFile>() : await scope.Storage.ListAsync();
            if (version != _stateVersion) return;
            // Keeps the order of ids and drops unknown ones. For example, ids [x, y] with storage
            // holding only y gives [y], and the count mismatch below adds an error.
            Arquivos = ids
                .Select(id => authorized.FirstOrDefault(file => string.Equals(file.Id, id, StringComparison.Ordinal)))
                .OfType<FSStoredFile>()
                .ToArray();
            // Context storage serves its own base path. Without a context, _contextBasePath is
            // cleared so BasePath applies.
            _contextBasePath = context.Length == 0 ? null : scope.BasePath;
            _storageReady = true;
            if (Arquivos.Count != ids.Length)
                _errors.Add(Localizer["upload.persisted_unavailable"]);
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            if (version == _stateVersion) RejectScope();
        }
        finally
        {
            // Refreshes the typed snapshot from the hydrated list, so the next pass compares
            // against what is actually shown.
            if (version == _stateVersion) _lastTypedValue = SerializeFiles();
        }
    }

    /// <summary>
    /// With an empty key, returns the injected Storage and BasePath. Otherwise it needs a
    /// registered resolver. It returns null when no resolver is registered, the resolver returns
    /// null, the scope has no storage, or its base path does not resolve as a local URL.
    /// </summary>
    private async Task<FSUploadContext?> ResolveScopeAsync()
    {
        var context = ChaveContexto?.Trim() ?? string.Empty;
        if (context.Length == 0) return new FSUploadContext(Storage, BasePath);
        if (Services.GetService(typeof(IFSUploadContextResolver)) is not IFSUploadContextResolver resolver) return null;
        var scope = await resolver.ResolveAsync(context);
        return scope?.Storage is null || FSUrlSecurity.ResolveLocalUrl(scope.BasePath) is null ? null : scope;
    }

    /// <summary>
    /// Leaves the component unusable until a later parameter pass hydrates successfully and sets
    /// _storageReady back to true.
    /// </summary>
    private void RejectScope()
    {
        _storageReady = false;
        Arquivos = Array.Empty<FSStoredFile>();
        _pendingFiles = Array.Empty<IBrowserFile>();
        _previewFile = null;
        _errors.Add(Localizer["upload.context_unavailable"]);
    }

    /// <summary>
    /// Only these six types count as handled storage failures. Any other exception propagates out
    /// of the handler.
    /// </summary>
    private static bool IsStorageFailure(Exception ex)
        => ex is IOException or InvalidDataException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or System.Security.SecurityException;

    /// <summary>
    /// For example, ids "a" and "b" give "a;b". An empty list gives "".
    /// </summary>
    private string SerializeFiles()
        => string.Join(";", Arquivos.Select(file => file.Id));

    /// <summary>
    /// Updates the snapshots before invoking the callbacks, so the parent's echo of the same values
    /// looks unchanged to OnParametersSetAsync. _notifying also skips any re-entrant pass during
    /// the callbacks. The string callback fires before the list callback.
    /// </summary>
    private async Task NotifyFilesAsync()
    {
        ValoresComponente = SerializeFiles();
        _lastValue = _hasSerializedParameter ? ValoresComponente : null;
        _lastTypedValue = ValoresComponente;
        var serialized = ValoresComponente;
        var files = Array.AsReadOnly(Arquivos.ToArray());
        _notifying = true;
        try
        {
            await ValoresComponenteChanged.InvokeAsync(serialized);
            await ArquivosChanged.InvokeAsync(files);
        }
        finally { _notifying = false; }
    }

    /// <summary>
    /// For example, "PDF" and ".Pdf" both become ".pdf".
    /// </summary>
    private static string NormalizeExtension(string value) => value.StartsWith('.') ? value.ToLowerInvariant() : "." + value.ToLowerInvariant();

    /// <summary>
    /// Tears down the drag/drop hook only if it was set up. A JSDisconnectedException is swallowed
    /// because the browser side is already gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_dragInitialized)
        {
            try { await JS.InvokeVoidAsync("MIVEMEX_Core.uploadDispose", UploadFormId); }
            catch (JSDisconnectedException) { }
        }
    }
}
