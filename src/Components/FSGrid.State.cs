/*
 * Holds the grid's mutable view state and several behaviours built on it: accessible labels and
 * header ids, focus handling through JavaScript interop, column reordering by buttons or drag and
 * drop, localized fallback texts, the insert/update/delete pipeline with its callbacks, and
 * per-row detail expansion. Column moves rewrite _columnOrder and then persist it through
 * SavePreferencesAsync. CRUD runs through FSGridOperationPipeline, which receives a hook stage and
 * an execution stage. Exceptions from later notifications only set _notificationFailed. Detail
 * rows are tracked by the string from KeySelector in _detailSeen, _detailExpanded and _details,
 * and each detail owns a CancellationTokenSource that is cancelled and disposed when the detail is
 * dropped.
 */
using System.Security.Cryptography;
using System.Text;
using MIVEMEX.Core.Grid;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Authorization;
using MIVEMEX.Core.Localization;

namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem> : FSComponentBase, IDisposable {
    /// <summary>
    /// Gates both JavaScript focus calls, together with _disposed.
    /// </summary>
    bool _gridRendered;
    /// <summary>
    /// Column name set when a drag starts; DropColumnAsync reads it and clears it.
    /// </summary>
    string? _dragColumn;
    bool _selectionWarning;
    bool _operationBusy;
    /// <summary>
    /// Set when cache invalidation or any post-operation callback throws, since ExecuteCrudAsync
    /// swallows those exceptions.
    /// </summary>
    bool _notificationFailed;
    FSGridOperationResult? _lastOperationResult;
    IFSGridDetailProvider<TItem>? _loadedDetailProvider;
    bool _loadedDetailsEnabled;
    bool _loadedDetailsExpanded;
    bool _exportBusy;
    bool _exportError;
    CancellationTokenSource? _exportCancellation;
    IFSGridFacetProvider<TItem>? _loadedFacetProvider;
    CancellationTokenSource? _facetCancellation;
    bool _disposed;
    int _loadVersion;
    int _loadedFacetLimit;
    int _successfulOperations;
    int _operationTotal;
    string? _loadedIncrementalConfiguration;
    string? _pendingConfiguration;
    IFSGridDataProvider<TItem>? _pendingProvider;
    IReadOnlyList<TItem>? _pendingItems;
    IReadOnlyList<TItem>? _loadedIncrementalItems;
    int _loadedIncrementalItemCount;
    CancellationTokenSource? _incrementalCancellation;
    CancellationTokenSource? _loadCancellation;
    Task? _incrementalTask;
    bool _incrementalPaused;
    bool _incrementalError;
    bool _incrementalBusy;
    bool _completionNotified;
    bool _loadIsAppend;
    bool _initializationRequested;
    bool _initializing;
    string? _resolvedPreferenceKey;
    int? _preferenceDefaultPageSize;
    AuthenticationStateProvider? _preferenceAuthentication;
    bool _refreshFailed;
    bool _loadedAny;
    IFSGridDataProvider<TItem>? _loadedProvider;
    EditContext? _editorContext;
    bool _saving;
    string? _preferredPresentation;
    string? _lastPresentationParameter;
    string? _presentationStatus;
    int _pageIndex;
    string? _search;
    string? _sortColumn;
    string? _groupColumn;
    FSGridSortDirection _sortDirection;
    bool _loading;
    bool _error;
    bool _cardMode;
    bool _preferencesLoaded;
    bool _editorOpen;
    bool _editingNew;
    bool _selectedDeletePending;
    bool _exportMenuOpen;
    bool _columnMenuOpen;
    bool _filtersVisible;
    TItem? _editingItem;

    [Parameter]
    public Func<TItem, string>? NomeAcessivelRegistro { get; set; }

    /// <summary>
    /// Uses the configured title when it is not blank, otherwise the localized "table" text.
    /// </summary>
    string GridLabel =>
        !string.IsNullOrWhiteSpace(ResolvedTitle)
            ? ResolvedTitle!
            : GridDataText("table");

    /// <summary>
    /// Hashes the column name with SHA-256 and keeps the first 16 uppercase hex characters (8
    /// bytes), so any name, even one with spaces or symbols, yields a stable id fragment. The same
    /// name always maps to the same id within this grid.
    /// </summary>
    string HeaderId(string name) =>
        EffectiveId + "_header_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..16];

    /// <summary>
    /// Builds the row's spoken name. For a name of "Widget" and a key of "42" the result is "Widget
    /// (42)". A blank name, or one equal to the key, yields just the key.
    /// </summary>
    string RecordLabel(TItem item) {
        var accessible = NomeAcessivelRegistro?.Invoke(item);
        if (accessible is null) {
            // Only a null result falls back to the card's main column. An empty string from
            // NomeAcessivelRegistro skips this and ends with the key alone.
            accessible = FSGridExportText.Clean(CardMainColumn?.FormatDisplayValue(item, Services.GetService<IFSLocalizer>(), Culture) ?? string.Empty);
        }
        var identity = KeySelector(item);
        return !string.IsNullOrWhiteSpace(accessible) && accessible != identity
            ? accessible + " (" + identity + ")"
            : identity;
    }
    string SelectionLabel(TItem item) { return GridDataText("select") + ": " + RecordLabel(item); }

    /// <summary>
    /// A visual column can group several columns, so it counts as sorted when any of them is the
    /// sort column. The results are the aria-sort tokens.
    /// </summary>
    string SortState(FSGridVisualColumn<TItem> visual) =>
        visual.Columns.Any(column => column.Name == _sortColumn)
            ? _sortDirection == FSGridSortDirection.Descending ? "descending" : _sortDirection == FSGridSortDirection.Ascending ? "ascending" : "none"
            : "none";

    async Task CaptureGridFocusAsync() {
        if (_gridRendered && !_disposed) await JS.InvokeVoidAsync("MIVEMEX_Core.gridCaptureFocus", EffectiveId);
    }

    async Task RestoreGridFocusAsync() {
        // Focus is restored only when no editor, delete confirmation or load is active, so it is
        // not pulled away from those surfaces.
        if (_gridRendered && !_disposed && !_editorOpen && !_selectedDeletePending && !_loading)
            await JS.InvokeVoidAsync("MIVEMEX_Core.gridRestoreFocus", EffectiveId);
    }

    [Parameter]
    public bool HabilitarMoverColunas { get; set; }

    IReadOnlyList<FSGridColumn<TItem>> OrderedColumns =>
        FSGridColumnOrder.Resolve(Colunas.Select(column => column.Name), _columnOrder)
            .Select(name => Colunas.First(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

    async Task MoveColumnAsync(string name, int delta) {
        if (!HabilitarMoverColunas) return;

        // Works on visible visual columns, so a move steps over hidden columns. For three visuals,
        // index 2 with delta +1 gives target 3, which is out of range and leaves the order
        // unchanged.
        var visuals = VisibleTableColumns.ToArray();
        var index = Array.FindIndex(visuals, visual => visual.Columns.Any(column => column.Name == name));
        var targetIndex = index + delta;
        if (index < 0 || targetIndex < 0 || targetIndex >= visuals.Length) return;

        // Moving right inserts after the neighbour and moving left inserts before it, so one step
        // swaps the two visuals.
        MoveVisualColumn(visuals[index], visuals[targetIndex], delta > 0);
        await SavePreferencesAsync();
    }

    /// <summary>
    /// Removes the moving names from the full order, hidden columns included. It then inserts them
    /// before the target's first position or after its last. With [A,B,C,D], moving B after the
    /// target group [C,D] leaves [A,C,D], finds positions 1 and 2, and inserts at 3 to give
    /// [A,C,D,B].
    /// </summary>
    void MoveVisualColumn(FSGridVisualColumn<TItem> source, FSGridVisualColumn<TItem> target, bool after) {
        var moving = source.Columns.Select(column => column.Name).ToArray();
        var order = OrderedColumns.Select(column => column.Name).Where(name => !moving.Contains(name)).ToList();
        var positions = target.Columns.Select(column => order.IndexOf(column.Name)).Where(index => index >= 0).ToArray();
        // No target name is left in the list, for example when it shared columns with the source,
        // so the order stays as it was.
        if (positions.Length == 0) return;
        order.InsertRange(after ? positions.Max() + 1 : positions.Min(), moving);
        _columnOrder = order;
    }

    async Task DropColumnAsync(string target) {
        // The drag state is cleared before any check, so every drop ends the drag, even one that
        // is rejected.
        var source = _dragColumn;
        _dragColumn = null;
        if (!HabilitarMoverColunas || source is null || source == target) return;

        var visuals = VisibleTableColumns;
        var sourceVisual = visuals.FirstOrDefault(visual => visual.Columns.Any(column => column.Name == source));
        var targetVisual = visuals.FirstOrDefault(visual => visual.Columns.Any(column => column.Name == target));
        if (sourceVisual is null || targetVisual is null || sourceVisual == targetVisual) return;
        // A drop always places the source before the target.
        MoveVisualColumn(sourceVisual, targetVisual, false);
        await SavePreferencesAsync();
    }

    /// <summary>
    /// Non-blank configured text wins. Otherwise the localizer is asked for "grid.confirmation."
    /// plus the key, using a built-in text chosen by UI language. Without a localizer the language
    /// is treated as "pt".
    /// </summary>
    string ConfirmationText(string? configured, string key) {
        if (!string.IsNullOrWhiteSpace(configured)) return configured!;
        var service = Services.GetService<IFSLocalizer>();
        var fallback = (service?.Culture.TwoLetterISOLanguageName ?? "pt") switch {
            "en" => key switch { "delete_title" or "delete" => "Delete", "delete_message" => "Confirm deletion?", "cancel" => "Cancel", "close" => "Close", "warning" => "Warning", "selection" => "Select a record to continue.", _ => "Selecione um registro para continuar." },
            "es" => key switch { "delete_title" or "delete" => "Eliminar", "delete_message" => "¿Confirmar eliminación?", "cancel" => "Cancelar", "close" => "Cerrar", "warning" => "Aviso", "selection" => "Seleccione un registro para continuar.", _ => "Selecione um registro para continuar." },
            _ => key switch { "delete_title" or "delete" => "Excluir", "delete_message" => "Confirmar exclusão?", "cancel" => "Cancelar", "close" => "Fechar", "warning" => "Aviso", _ => "Selecione um registro para continuar." }
        };
        return service?.Get("grid.confirmation." + key, fallback) ?? fallback;
    }

    [Parameter] public Func<FSGridOperation<TItem>, Task<FSGridOperationResult>>? OperationHandler { get; set; }
    [Parameter] public EventCallback<FSGridOperationContext<TItem>> OnBeforeOperation { get; set; }
    [Parameter] public EventCallback<FSGridOperationCompleted<TItem>> OnAfterOperation { get; set; }
    [Parameter] public EventCallback<FSGridOperationContext<TItem>> OnInserting { get; set; }
    [Parameter] public EventCallback<FSGridOperationContext<TItem>> OnUpdating { get; set; }
    [Parameter] public EventCallback<FSGridOperationContext<TItem>> OnDeleting { get; set; }
    [Parameter] public EventCallback<FSGridOperationCompleted<TItem>> OnInserted { get; set; }
    [Parameter] public EventCallback<FSGridOperationCompleted<TItem>> OnUpdated { get; set; }
    [Parameter] public EventCallback<FSGridOperationCompleted<TItem>> OnDeleted { get; set; }

    /// <summary>
    /// Records the kind, runs hooks and then the handler through the pipeline, notifies only on
    /// success, then always raises OnAfterOperation and stores the result.
    /// </summary>
    async Task<FSGridOperationResult> ExecuteCrudAsync(FSGridOperation<TItem> operation) {
        _operationKind = operation.Kind;
        var result = await FSGridOperationPipeline.RunAsync(
            operation,
            async context => {
                // OnBeforeOperation runs first. If it sets Cancel, the kind-specific hook is not
                // invoked.
                await OnBeforeOperation.InvokeAsync(context);
                if (context.Cancel) return;
                // Any kind other than "insert" or "delete" is routed to the update hooks.
                await (operation.Kind switch {
                    "insert" => OnInserting,
                    "delete" => OnDeleting,
                    _ => OnUpdating
                }).InvokeAsync(context);
            },
            async current => {
                // OperationHandler takes precedence over OnOperation. With neither set, the result
                // is a "handler_missing" failure. Once OnOperation returns without throwing, the
                // operation counts as successful.
                if (OperationHandler is not null) return await OperationHandler(current);
                if (!OnOperation.HasDelegate) return FSGridOperationResult.Failure("handler_missing");
                await OnOperation.InvokeAsync(current);
                return FSGridOperationResult.Ok();
            });

        var completed = new FSGridOperationCompleted<TItem>(operation, result);
        if (result.Success) {
            _successfulOperations++;
            // Each notification has its own try, so a failed cache invalidation does not skip the
            // OnInserted, OnUpdated or OnDeleted callback.
            try { await InvalidateRedisAsync(); }
            catch { _notificationFailed = true; }
            try {
                await (operation.Kind switch { "insert" => OnInserted, "delete" => OnDeleted, _ => OnUpdated }).InvokeAsync(completed);
            }
            catch { _notificationFailed = true; }
        }
        // Runs for failed results too, after the success-only notifications.
        try { await OnAfterOperation.InvokeAsync(completed); }
        catch { _notificationFailed = true; }
        _lastOperationResult = result;
        return result;
    }

    /// <summary>
    /// Works like ConfirmationText, but with the "grid.data." key prefix and the data-loading
    /// texts.
    /// </summary>
    string GridDataText(string key) {
        var service = Services.GetService<IFSLocalizer>();
        var fallback = (service?.Culture.TwoLetterISOLanguageName ?? "pt") switch {
            "en" => key switch { "load" => "Load data", "loading" => "Loading…", "retry" => "Try again", "progress" => "Loading progress", "exporting" => "Exporting…", "sort" => "Sort by", "edit" => "Edit", "select" => "Select record", "select_page" => "Select page", "more" => "Load more", "pause" => "Pause", "resume" => "Resume", "details" => "Details", "expand" => "Expand details", "collapse" => "Collapse details", "empty" => "No details found.", "detail_error" => "Could not load details.", "facet_error" => "Filter options are unavailable.", "refine" => "Refine the search to see more values.", "complete" => "Loading complete.", "load_error" => "Could not continue loading.", "export_error" => "Could not export records.", "table" => "Records", _ => "Refine a busca para ver mais valores." },
            "es" => key switch { "load" => "Cargar datos", "loading" => "Cargando…", "retry" => "Reintentar", "progress" => "Progreso de carga", "exporting" => "Exportando…", "sort" => "Ordenar por", "edit" => "Editar", "select" => "Seleccionar registro", "select_page" => "Seleccionar página", "more" => "Cargar más", "pause" => "Pausar", "resume" => "Continuar", "details" => "Detalles", "expand" => "Expandir detalles", "collapse" => "Contraer detalles", "empty" => "No se encontraron detalles.", "detail_error" => "No se pudieron cargar los detalles.", "facet_error" => "Las opciones de filtro no están disponibles.", "refine" => "Refine la búsqueda para ver más valores.", "complete" => "Carga completa.", "load_error" => "No se pudo continuar la carga.", "export_error" => "No se pudieron exportar los registros.", "table" => "Registros", _ => "Refine a busca para ver mais valores." },
            _ => key switch { "load" => "Carregar dados", "loading" => "Carregando…", "retry" => "Tentar novamente", "progress" => "Progresso do carregamento", "exporting" => "Exportando…", "sort" => "Ordenar por", "edit" => "Editar", "select" => "Selecionar linha", "select_page" => "Selecionar página", "more" => "Carregar mais", "pause" => "Pausar", "resume" => "Continuar", "details" => "Detalhes", "expand" => "Expandir detalhes", "collapse" => "Recolher detalhes", "empty" => "Nenhum detalhe encontrado.", "detail_error" => "Não foi possível carregar os detalhes.", "facet_error" => "Opções de filtro indisponíveis.", "complete" => "Carregamento concluído.", "load_error" => "Não foi possível continuar o carregamento.", "export_error" => "Não foi possível exportar os registros.", "table" => "Registros", _ => "Refine a busca para ver mais valores." }
        };
        return service?.Get("grid.data." + key, fallback) ?? fallback;
    }

    [Parameter]
    public bool HabilitarDetailRow { get; set; }

    [Parameter]
    public bool DetailRowExpandido { get; set; }

    [Parameter]
    public string? DetailRowChavePai { get; set; }

    [Parameter]
    public IFSGridDetailProvider<TItem>? DetailProvider { get; set; }

    [Parameter]
    public RenderFragment<FSGridDetailContext<TItem>>? DetailTemplate { get; set; }

    /// <summary>
    /// A full reload cancels and disposes every pending detail load. An append keeps them. The
    /// current detail parameters are copied into the _loaded fields either way.
    /// </summary>
    void ResetDetailsForRows(bool append = false) {
        if (!append) {
            foreach (var state in _details.Values) { state.Cancellation.Cancel(); state.Cancellation.Dispose(); }
            _details.Clear();
        }
        _loadedDetailProvider = DetailProvider;
        _loadedDetailsEnabled = HabilitarDetailRow;
        _loadedDetailsExpanded = DetailRowExpandido;
        if (!HabilitarDetailRow) return;
        foreach (var item in _result.Items) {
            var key = KeySelector(item);
            // HashSet.Add is true only the first time a key appears. So DetailRowExpandido expands
            // only new rows, and rows already seen keep the user's last choice across reloads.
            if (_detailSeen.Add(key) && DetailRowExpandido) _detailExpanded.Add(key);
            // Expanded rows from this page that have no state yet get a fresh DetailState, and
            // existing states are reused.
            if (_detailExpanded.Contains(key) && !_details.ContainsKey(key)) _details[key] = new(item);
        }
    }

    bool DetailExpanded(TItem item) => HabilitarDetailRow && _detailExpanded.Contains(KeySelector(item));
    /// <summary>
    /// Returns null when the row has no detail state. Otherwise it joins the state's Id and the
    /// surface with a hyphen, for example "x-panel" for Id "x" and surface "panel".
    /// </summary>
    string? DetailId(TItem item, string surface) => _details.TryGetValue(KeySelector(item), out var state) ? state.Id + "-" + surface : null;

    /// <summary>
    /// Ignored while an operation is running. The key is marked as seen, so later reloads do not
    /// expand it again by default.
    /// </summary>
    async Task ToggleDetailAsync(TItem item) {
        if (!HabilitarDetailRow || _operationBusy) return;
        var key = KeySelector(item); _detailSeen.Add(key);
        if (_detailExpanded.Remove(key)) {
            // Collapsing cancels and disposes any load still running for that row before
            // returning.
            if (_details.Remove(key, out var detail)) { detail.Cancellation.Cancel(); detail.Cancellation.Dispose(); }
            return;
        }
        // Expanding always creates a new state and loads the detail again rather than reusing an
        // earlier result.
        _detailExpanded.Add(key); var state = new DetailState(item); _details[key] = state; await LoadDetailAsync(key, state);
    }
}
