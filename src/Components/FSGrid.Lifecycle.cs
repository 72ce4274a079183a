/*
 * Declares the grid's parameters and derived view properties, and runs its load lifecycle.
 * OnParametersSetAsync reduces a single-selection set to one entry, tracks changes to the
 * presentation preset, and then compares the current provider, items and configuration with the
 * snapshot recorded by the last successful LoadAsync to decide whether to reload. LoadAsync takes
 * one of four data paths: incremental batches, in-memory Itens, a Redis-cached provider query, or
 * a direct provider query. A cancellation token and the _loadVersion counter let results from an
 * older call be discarded. OnAfterRenderAsync then initializes editors through JS, loads
 * preferences and pending details, and restores focus.
 */
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using System.IO.Compression;
using System.Text.Json;

namespace MIVEMEX.Core.Components;
public partial class FSGrid<TItem> : FSComponentBase, IDisposable
    {
        [Parameter] public IFSGridDataProvider<TItem> Provider { get; set; }
        [Parameter, EditorRequired] public Func<TItem, string> KeySelector { get; set; }
        [Parameter] public Func<TItem> ItemFactory { get; set; }
        [Parameter] public RenderFragment Toolbar { get; set; }
        [Parameter] public RenderFragment<TItem> RowActions { get; set; }
        [Parameter] public RenderFragment<TItem> EditorTemplate { get; set; }
        [Parameter] public EventCallback<FSGridOperation<TItem>> OnOperation { get; set; }
        [Parameter] public EventCallback<IReadOnlyList<TItem>> SelecionadosChanged { get; set; }
        [Parameter] public EventCallback<FSGridBatchOperation<TItem>> OnBatchOperation { get; set; }
        [Parameter] public bool LimparSelecaoAposAcao { get; set; }

        [Parameter] public bool MostrarSeletorPresetApresentacao { get; set; }
        /// <summary>
        /// Trims and lowercases the value; only "consulta" and "edicao" survive, and null, empty or
        /// any other text becomes "personalizado". For example, " Edicao " gives "edicao" and
        /// "grid" gives "personalizado".
        /// </summary>
        private static string NormalizePresentation(string value) =>
            value?.Trim().ToLowerInvariant() switch
            {
                "consulta" => "consulta",
                "edicao" => "edicao",
                _ => "personalizado"
            };
        /// <summary>
        /// A non-null _preferredPresentation (the user's saved choice) takes priority; when it is
        /// null the normalized PresetApresentacao parameter applies.
        /// </summary>
        private string EffectivePresentationPreset =>
            _preferredPresentation ?? NormalizePresentation(PresetApresentacao);
        private async Task ChangePresentationPresetAsync(ChangeEventArgs args)
        {
            // While _operationBusy is set the change is ignored, so the preset is neither changed
            // nor saved.
            if (_operationBusy)
            {
                return;
            }
            _preferredPresentation = NormalizePresentation(args.Value?.ToString());
            await SavePreferencesAsync();
        }
        /// <summary>
        /// Returns early while busy, or when preferences are enabled but not yet loaded, so no save
        /// runs before stored preferences are read. Clearing _preferredPresentation makes
        /// EffectivePresentationPreset fall back to the parameter.
        /// </summary>
        public async Task RestaurarPresetApresentacaoAsync()
        {
            if (_operationBusy || HabilitarPreferencias && !_preferencesLoaded)
            {
                return;
            }
            _preferredPresentation = null;
            await SavePreferencesAsync();
            _presentationStatus = UI("Preset restaurado.");
            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// The "personalizado" preset adds no CSS class.
        /// </summary>
        private string PresentationPresetCss =>
            EffectivePresentationPreset switch
            {
                "consulta" => "fs-grid-preset-consulta",
                "edicao" => "fs-grid-preset-edicao",
                _ => string.Empty
            };
        [Parameter] public bool Compacto { get; set; }
        [Parameter] public bool CabecalhoEscuro { get; set; }
        /// <summary>
        /// ModalColunas is kept within 1..4, so 0 gives 1 and 6 gives 4.
        /// </summary>
        private int ModalGridColumns => Math.Clamp(ModalColunas, 1, 4);
        /// <summary>
        /// Matching ignores case and surrounding spaces; null or any unlisted size gives modal-lg.
        /// </summary>
        private string ModalDialogClass =>
            "modal-dialog modal-dialog-scrollable " + (TamanhoModal?.Trim().ToLowerInvariant() switch
            {
                "sm" or "small" => "modal-sm",
                "xl" => "modal-xl",
                "fullscreen" or "full" => "modal-fullscreen",
                _ => "modal-lg"
            });
        [Parameter] public string TextoComponenteColuna { get; set; }
        [Parameter] public string TextoComponentePrefixo { get; set; }
        private string ResolvedTitle => FSGridTitle.Resolve<TItem>(TextoComponente, TextoComponenteColuna, TextoComponentePrefixo, _result.Items, Colunas, Services.GetService<IFSLocalizer>(), Culture);
        [Parameter] public bool HabilitarNovo { get; set; }
        [Parameter] public bool HabilitarEditar { get; set; }
        [Parameter] public string TextoBotaoEditarColuna { get; set; }
        [Parameter] public string CorFundoBotaoEditarColuna { get; set; }
        [Parameter] public string CorFonteBotaoEditarColuna { get; set; }
        private int EditColumnIndex => ResolveEditColumnIndex(PosicaoColunaEditar, VisibleTableColumns.Count);
        /// <summary>
        /// A numeric position is clamped into 0..count, where count means after the last column.
        /// The words fim, final, direita, right and end also give count, and anything else,
        /// including null, gives 0. With count 5, "7" gives 5, "-2" gives 0 and "End" gives 5.
        /// </summary>
        internal static int ResolveEditColumnIndex(string position, int count) =>
            int.TryParse(position, out var index)
                ? Math.Clamp(index, 0, count)
                : ((position ?? "").Trim().ToLowerInvariant() is "fim" or "final" or "direita" or "right" or "end" ? count : 0);
        /// <summary>
        /// Builds one edit button per row. The class falls back to a Bootstrap outline style, and
        /// the aria-label joins the configured text (or the localized "edit") with
        /// RecordLabel(item). The icon and the text span are each optional; when both are empty,
        /// the aria-label is the only description.
        /// </summary>
        private RenderFragment EditButton(TItem item) => builder =>
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", string.IsNullOrWhiteSpace(ClasseCssBotaoEditarColuna) ? "btn btn-outline-info btn-sm" : ClasseCssBotaoEditarColuna);
            builder.AddAttribute(3, "aria-label", (string.IsNullOrWhiteSpace(TextoBotaoEditarColuna) ? GridDataText("edit") : TextoBotaoEditarColuna) + ": " + RecordLabel(item));
            // Both colors pass through FSCssSecurity.Color, which falls back to transparent and
            // inherit respectively.
            builder.AddAttribute(4, "style", $"background-color:{FSCssSecurity.Color(CorFundoBotaoEditarColuna, "transparent")};color:{FSCssSecurity.Color(CorFonteBotaoEditarColuna, "inherit")};");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => EditAsync(item)));
            // The button is disabled while _operationBusy is set, so no EditAsync can start during
            // another operation.
            builder.AddAttribute(11, "disabled", _operationBusy);
            if (!string.IsNullOrWhiteSpace(IconeBotaoEditarColuna))
            {
                builder.OpenElement(6, "i");
                builder.AddAttribute(7, "class", IconeBotaoEditarColuna);
                builder.AddAttribute(8, "aria-hidden", "true");
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(TextoBotaoEditarColuna))
            {
                builder.OpenElement(9, "span");
                builder.AddContent(10, TextoBotaoEditarColuna);
                builder.CloseElement();
            }
            builder.CloseElement();
        };
        [Parameter] public bool HabilitarExcluir { get; set; }
        [Parameter] public bool HabilitarEditarToolbar { get; set; }
        [Parameter] public bool HabilitarExcluirToolbar { get; set; }
        [Parameter] public bool HabilitarEdicaoInlineAberta { get; set; }
        [Parameter] public bool HabilitarRedis { get; set; }
        [Parameter] public string ChavesIsolamentoRedis { get; set; }
        [Parameter] public bool HabilitarSelecaoItensPorPagina { get; set; }
        [Parameter] public bool HabilitarSelecaoMassa { get; set; }
        [Parameter] public bool HabilitarFiltroColuna { get; set; }
        [Parameter] public bool HabilitarFiltrosColuna { get; set; }
        [Parameter] public bool HabilitarSeletorColunas { get; set; }
        [Parameter] public bool HabilitarExportacao { get; set; }
        [Parameter] public bool HabilitarAgrupamento { get; set; }
        [Parameter] public string AgruparPor { get; set; }
        [Parameter] public bool ExibirCamposVaziosGrupoVisualizacao { get; set; }
        [Parameter] public string ColunaPrincipalCardView { get; set; }
        [Parameter] public bool HabilitarPreferencias { get; set; }
        [Parameter] public bool HabilitarVirtualizacao { get; set; }
        [Parameter] public bool HabilitarCarregamentoIncrementalCliente { get; set; }
        [Parameter] public bool HabilitarCarregamentoIncrementalServidor { get; set; }
        [Parameter] public string MensagemConfirmacaoExclusao { get; set; }
        [Parameter] public string TextoTituloExclusao { get; set; }
        [Parameter] public string TextoConfirmacaoExclusao { get; set; }
        [Parameter] public string TextoBotaoConfirmarExclusao { get; set; }
        [Parameter] public string TextoBotaoCancelarExclusao { get; set; }
        [Parameter] public string TextoSelecaoObrigatoria { get; set; }
        [Parameter] public string TextoTituloSelecaoObrigatoria { get; set; }
        [Parameter] public string TextoBotaoFecharSelecaoObrigatoria { get; set; }
        [Parameter] public string PaginacaoItensPorPaginaGrupoCssClass { get; set; }
        [Parameter] public string PaginacaoItensPorPaginaRotuloCssClass { get; set; }
        [Parameter] public string PaginacaoItensPorPaginaSelectCssClass { get; set; }
        [Parameter] public bool HabilitarTemaSeletorItensPorPagina { get; set; }
        [Parameter] public string CorFundoAgrupamento { get; set; }
        [Parameter] public string CorFonteAgrupamento { get; set; }
        /// <summary>
        /// With a dark header, only the exact default "bg-light fw-bolder" is reduced to
        /// "fw-bolder"; any other custom header class is kept as given.
        /// </summary>
        private string HeaderCssClass => CabecalhoEscuro && CabecalhoColunaCssClass == "bg-light fw-bolder" ? "fw-bolder" : CabecalhoColunaCssClass;
        /// <summary>
        /// Emits CSS custom properties for group rows; the fallbacks are Bootstrap variables with
        /// literal defaults.
        /// </summary>
        private string GroupingStyle => $"--fs-grid-group-bg:{FSCssSecurity.Color(CorFundoAgrupamento, "var(--bs-primary-bg-subtle,#cfe2ff)")};--fs-grid-group-color:{FSCssSecurity.Color(CorFonteAgrupamento, "var(--bs-primary-text-emphasis,#052c65)")};";
        [Parameter] public IFormatProvider Culture { get; set; }
        /// <summary>
        /// Recomputed on every access: OrderedColumns minus columns marked not Visible and minus
        /// those the user hid through _hiddenColumns.
        /// </summary>
        private IReadOnlyList<FSGridColumn<TItem>> VisibleColumns =>
            OrderedColumns.Where(column => column.Visible && !_hiddenColumns.Contains(column.Name)).ToArray();
        private IReadOnlyList<FSGridVisualColumn<TItem>> VisibleTableColumns => FSGridVisualColumn<TItem>.Resolve(VisibleColumns, HabilitarEdicaoInlineAberta);
        /// <summary>
        /// Only columns that are visible and flagged VisibleInColumnSelector can be switched by the
        /// user.
        /// </summary>
        private static bool CanToggleColumn(FSGridColumn<TItem> column) => column.Visible && column.VisibleInColumnSelector;

        /// <summary>
        /// Ungrouped columns (VisualGroup 0) always show their label. Grouped columns show it only
        /// when ShowTitleInVisualGroup is set and either empty fields are allowed or the value
        /// formats to non-blank text.
        /// </summary>
        private bool ShowCardLabel(FSGridColumn<TItem> column, TItem item) =>
            column.VisualGroup == 0 || (column.ShowTitleInVisualGroup && (ExibirCamposVaziosGrupoVisualizacao || !string.IsNullOrWhiteSpace(Convert.ToString(column.Value(item), Culture))));

        /// <summary>
        /// Matches ColunaPrincipalCardView case-insensitively, then falls back to the first visible
        /// column; the result is null when no column is visible.
        /// </summary>
        private FSGridColumn<TItem> CardMainColumn =>
            VisibleColumns.FirstOrDefault(column => column.Name.Equals(ColunaPrincipalCardView, StringComparison.OrdinalIgnoreCase))
            ?? VisibleColumns.FirstOrDefault();

        /// <summary>
        /// OrderBy is stable, so columns within the same VisualGroup keep their visible order.
        /// </summary>
        private IReadOnlyList<FSGridColumn<TItem>> CardSecondaryColumns =>
            VisibleColumns.Where(column => column != CardMainColumn)
                .OrderBy(column => column.VisualGroup).ToArray();

        /// <summary>
        /// Picks VisibleInNew or VisibleInEdit by mode, then keeps only columns that can be edited
        /// (a setter or template) or Label fields.
        /// </summary>
        private IReadOnlyList<FSGridColumn<TItem>> EditorColumns =>
            Colunas.Where(column =>
                (_editingNew ? column.VisibleInNew : column.VisibleInEdit) &&
                (column.SetValue != null || column.EditorTemplate != null || column.FieldType is FSGridFieldType.Label))
                .ToArray();
        /// <summary>
        /// Prefixing EffectiveId keeps field ids distinct between grids on the same page.
        /// </summary>
        private string EditorInputId(FSGridColumn<TItem> column) => EffectiveId + "_Field_" + column.Name;

        private string ColumnFilterInputId(FSGridColumn<TItem> column) => EffectiveId + "_ColumnFilter_" + column.Name;
        private bool HasBuiltInEditor => Colunas.Any(column => column.SetValue != null || column.EditorTemplate != null);
        private bool HasActions => HabilitarExcluir || RowActions != null;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so toolbar edit enables selection only when inline
        /// editing is off.
        /// </summary>
        private bool SelectionEnabled => HabilitarSelecaoMassa || HabilitarEditarToolbar && !HabilitarEdicaoInlineAberta || HabilitarExcluirToolbar || HabilitarAcoesLote;
        /// <summary>
        /// Selection is limited to one row when toolbar edit (without inline editing) or toolbar
        /// delete is active and batch actions are off. For example, HabilitarExcluirToolbar true
        /// with HabilitarAcoesLote false gives single selection.
        /// </summary>
        private bool SingleSelectionMode => SelectionEnabled && !HabilitarAcoesLote && ((HabilitarEditarToolbar && !HabilitarEdicaoInlineAberta) || HabilitarExcluirToolbar);
        private bool ColumnFiltersEnabled => HabilitarFiltroColuna || HabilitarFiltrosColuna;
        /// <summary>
        /// Batch actions require the toolbar only when AcoesLote has at least one entry.
        /// </summary>
        private bool ShouldRenderToolbar => HabilitarToolbar || HabilitarNovo || HabilitarEditarToolbar || HabilitarExcluirToolbar || HabilitarEdicaoInlineAberta || HabilitarBuscaToolbar || HabilitarSeletorColunas || HabilitarExportacao || HabilitarAcoesLote && AcoesLote.Count > 0 || Toolbar != null;
        /// <summary>
        /// Adds one column each for the detail toggle (null counts, since only false excludes it),
        /// selection, actions and edit. Five table columns with details null, selection on and edit
        /// on give 5+1+1+0+1 = 8.
        /// </summary>
        private int ColumnSpan => VisibleTableColumns.Count + (HabilitarDetailRow != false ? 1 : 0) + (SelectionEnabled ? 1 : 0) + (HasActions ? 1 : 0)
                                                                                                   + (HabilitarEditar ? 1 : 0);

        /// <summary>
        /// Both the divisor and the result are at least 1, so 45 items at 10 per page give 5 pages
        /// and 0 items give 1 page.
        /// </summary>
        private int TotalPages => Math.Max(1, (int)Math.Ceiling(_result.TotalCount / (double)Math.Max(1, ItensPorPagina)));
        private bool IncrementalEnabled => HabilitarVirtualizacao || HabilitarCarregamentoIncrementalCliente || HabilitarCarregamentoIncrementalServidor;
        /// <summary>
        /// Virtualization reuses the page size; other incremental modes use
        /// TamanhoLoteCarregamentoIncremental. Either is clamped to 1..5000.
        /// </summary>
        private int IncrementalBatchSize =>
            Math.Clamp(HabilitarVirtualizacao ? ItensPorPagina : TamanhoLoteCarregamentoIncremental, 1, 5000);
        /// <summary>
        /// Options {10, 25, 0} with ItensPorPagina 15 give 10, 15, 25: the zero is dropped and the
        /// current size is always offered.
        /// </summary>
        private IReadOnlyList<int> ValidPageSizes => OpcoesItensPorPagina
            .Where(size => size > 0).Append(Math.Max(1, ItensPorPagina)).Distinct().Order().ToArray();

        /// <summary>
        /// Page indices are zero-based. Up to 7 pages are all shown; beyond that only the first
        /// two, the last two and the neighbours of the current page appear. With 10 pages and
        /// _pageIndex 5 this gives 0,1,4,5,6,8,9.
        /// </summary>
        private IEnumerable<int> PageNumbers => Enumerable.Range(0, TotalPages)
            .Where(page => TotalPages <= 7 || page < 2 || page >= TotalPages - 2 || Math.Abs(page - _pageIndex) <= 1);

        /// <summary>
        /// Displays the page one-based, so _pageIndex 0 reads as page 1.
        /// </summary>
        private string PageSummary => _result.TotalCount == 0
            ? UI("0 registro(s)")
            : string.Format(TextCulture, UI("Página {0} de {1} ({2} itens)"), _pageIndex + 1, TotalPages, _result.TotalCount);
        /// <summary>
        /// False on an empty page; rows are compared by the key from KeySelector.
        /// </summary>
        private bool AllPageSelected => _result.Items.Count > 0 && _result.Items.All(item => _selectedKeys.Contains(KeySelector(item)));

        /// <summary>
        /// Disabled options interpolate as null, which renders as empty text between spaces.
        /// </summary>
        private string TableClass => $"table {(Listrado ? "table-striped" : null)} {(ComBorda ? "table-bordered" : null)} {(Hover ? "table-hover" : null)} {(Compacto ? "table-sm" : null)}";
        /// <summary>
        /// "pdf; xlsx,,csv" gives PDF, XLSX and CSV: entries are trimmed, empty entries dropped,
        /// and values uppercased.
        /// </summary>
        private HashSet<string> ExportFormats => ExtensoesExportacao.Split(new[] { ';', ',' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.ToUpperInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Colors a cell only when its value's text is a key in ToolbarFilterColors; otherwise it
        /// returns null.
        /// </summary>
        private string CellStyle(FSGridColumn<TItem> column, TItem item)
        {
            var value = column.Value(item)?.ToString();
            return !string.IsNullOrWhiteSpace(value) && column.ToolbarFilterColors != null && column.ToolbarFilterColors.TryGetValue(value, out var color)
                ? $"background-color:{color};color:{column.ToolbarFilterDefaultTextColor};"
                : null;
        }

        protected override async Task OnParametersSetAsync()
        {
            // A single-selection configuration can update parameters while an older
            // operation still holds a stale callback. Defer cleanup until that callback
            // finishes, then normalize the current set in one place.
            if (!_operationBusy && SingleSelectionMode && _selectedItems.Count > 1)
            {
                // Keeps only the entry that Last() returns from _selectedItems, rebuilds both the
                // key set and the map from it, and notifies the parent of the reduced selection.
                var selected = _selectedItems.Last();
                _selectedKeys.Clear();
                _selectedItems.Clear();
                _selectedKeys.Add(selected.Key);
                _selectedItems.Add(selected.Key, selected.Value);
                await NotifySelectionAsync();
            }
            await PreparePreferenceIdentityAsync();

            var presentation = NormalizePresentation(PresetApresentacao);
            // The first call only records the preset. A later change of the PresetApresentacao
            // parameter, for example from "consulta" to "edicao", discards the user's override and
            // saves that.
            if (_lastPresentationParameter != null && _lastPresentationParameter != presentation)
            {
                _preferredPresentation = null;
                await SavePreferencesAsync();
            }
            _lastPresentationParameter = presentation;
            // Deferred initialization stops here, before any load.
            if (InitializationDeferred)
            {
                return;
            }
            // While a QueryAsync is running, an unrelated parent render must not start
            // a second provider call or cancel the first. A real provider change cancels it.
            if (_loading && ReferenceEquals(Provider, _pendingProvider) &&
                ReferenceEquals(Itens, _pendingItems) && _pendingConfiguration == QueryConfiguration)
            {
                return;
            }
            // Action/continuation frequently re-render the same grid with the same
            // query. Reload only when the provider, in-memory collection, or query
            // configuration changes.
            if (_operationBusy || _loadedAny &&
                ((Provider != null && ReferenceEquals(Provider, _loadedProvider)) ||
                 (IncrementalEnabled && Provider == null && ReferenceEquals(Itens, _loadedIncrementalItems) &&
                  Itens.Count == _loadedIncrementalItemCount)) &&
                _loadedIncrementalConfiguration == IncrementalConfiguration &&
                ReferenceEquals(EffectiveFacetProvider, _loadedFacetProvider) &&
                LimiteOpcoesFiltro == _loadedFacetLimit &&
                ReferenceEquals(DetailProvider, _loadedDetailProvider) &&
                HabilitarDetailRow == _loadedDetailsEnabled &&
                DetailRowExpandido == _loadedDetailsExpanded)
            {
                return;
            }

            await LoadAsync();
        }

        /// <summary>
        /// Runs after every render, not just the first. EnsureIncremental is called again after the
        /// awaited steps, since those run in between. Editor JS is only invoked when a text-editor
        /// column has a mask or forces uppercase.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            _gridRendered = true;
            EnsureIncremental();
            if (Colunas.Any(column => column.IsTextEditor && (column.ResolvedMask != null || column.TextoMaiusculo || column.UpperCase)))
            {
                await JS.InvokeVoidAsync("MIVEMEX_Core.gridInitializeEditors", EffectiveId);
            }
            await EnsurePreferencesAsync();
            await LoadPendingDetailsAsync();
            await RestoreGridFocusAsync();
            EnsureIncremental();
        }

        /// <summary>
        /// Returns true only when a result was applied. preserveOnFailure keeps the previous rows
        /// when an exception occurs, bypassCache skips the Redis read, and incrementalAppend loads
        /// the next batch instead of restarting.
        /// </summary>
        private async Task<bool> LoadAsync(bool preserveOnFailure = false, bool bypassCache = false, bool incrementalAppend = false)
        {
            if (InitializationDeferred || _disposed)
            {
                return false;
            }
            // A full load cancels any export and resets the batch state; an append keeps the
            // offset and cursor already held in _batch.
            if (!incrementalAppend)
            {
                CancelExport();
                ResetIncremental();
            }
            // Cancelling the previous token and bumping _loadVersion make any older in-flight call
            // return false at its next stale check.
            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = new CancellationTokenSource();
            var loadToken = _loadCancellation.Token;
            _loadIsAppend = incrementalAppend;
            var loadVersion = ++_loadVersion;
            // This pending snapshot lets OnParametersSetAsync skip a duplicate request while this
            // load is still running.
            _pendingProvider = Provider;
            _pendingItems = Itens;
            _pendingConfiguration = QueryConfiguration;
            // Only full loads raise _loading; appends keep the current rows on screen.
            if (!incrementalAppend)
            {
                _loading = true;
            }
            if (!incrementalAppend)
            {
                await CaptureGridFocusAsync();
            }
            _error = false;
            try
            {
                // Allows one retry: if the first answer shows the page index no longer fits the
                // total, for example after rows were deleted, the index is clamped and the query
                // runs again.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    var query = CurrentQuery();
                    FSGridBatchQuery batchRequest = null;
                    FSGridBatchResult<TItem> batchResult = null;
                    FSGridResult<TItem> result;
                    if (IncrementalEnabled)
                    {
                        // The first batch uses InitialBatchSize and later appends use
                        // IncrementalBatchSize; the offset and cursor continue from _batch.
                        var batchSize = incrementalAppend ? IncrementalBatchSize : InitialBatchSize;
                        batchRequest = new FSGridBatchQuery(
                            query, _batch.Offset, batchSize, _batch.Cursor, CampoCursorCarregamentoIncremental,
                            ParametroCursorCarregamentoIncremental, OrdenacaoCarregamentoIncremental);
                        batchResult = await QueryBatchAsync(batchRequest, loadToken);
                        // Empty placeholder; in incremental mode the rows come from _batch after
                        // Accept.
                        result = FSGridResult<TItem>.Empty;
                    }
                    else if (Provider == null)
                    {
                        // With no provider, the query is applied to the in-memory Itens by
                        // FSGridQueryProcessor.
                        result = FSGridQueryProcessor.Apply(Itens, query, Colunas, Culture);
                    }
                    else if (RedisEnabled && !bypassCache)
                    {
                        // The serialized query identifies the cached result.
                        var entry = JsonSerializer.Serialize(query);
                        // The cache key also includes the request host and RedisScope. On a miss
                        // the provider result is fetched and then stored under the same key.
                        var cached = await FSGridRedisCache.TryGetAsync<TItem>(
                            AppConfiguration, RequestHost, RedisScope, entry);
                        if (cached.Found)
                        {
                            result = cached.Result;
                        }
                        else
                        {
                            result = await Provider.QueryAsync(query, loadToken);
                            await FSGridRedisCache.TrySetAsync(
                                AppConfiguration, RequestHost, RedisScope, entry, result);
                        }
                    }
                    else
                    {
                        result = await Provider.QueryAsync(query, loadToken);
                    }

                    // Stale check after the await: a disposed grid, a cancelled token or a newer
                    // load all drop this result.
                    if (_disposed || loadToken.IsCancellationRequested || loadVersion != _loadVersion)
                    {
                        return false;
                    }
                    var clamped = FSGridPage.ClampIndex(_pageIndex, ItensPorPagina, result.TotalCount);
                    // The clamp-and-retry happens only on the first attempt and never in
                    // incremental mode, so at most two queries run.
                    if (!IncrementalEnabled && clamped != _pageIndex && attempt == 0)
                    {
                        _pageIndex = clamped;
                        continue;
                    }
                    if (batchRequest != null && batchResult != null)
                    {
                        // Accept merges the batch using row keys. When the provider reports no
                        // total, the count of loaded items is used instead.
                        _batch.Accept(batchRequest, batchResult, KeySelector);
                        _result = new FSGridResult<TItem>(_batch.Items, _batch.Total ?? _batch.Items.Count);
                    }
                    else
                    {
                        _result = result;
                    }
                    // Detail state is reset for the new rows, passing whether this load was an
                    // append.
                    ResetDetailsForRows(incrementalAppend);
                    // This snapshot is what the skip check in OnParametersSetAsync compares
                    // against.
                    _loadedAny = true;
                    _loadedProvider = Provider;
                    _loadedIncrementalItems = Itens;
                    _loadedIncrementalItemCount = Itens.Count;
                    _loadedIncrementalConfiguration = IncrementalConfiguration;
                    // Incremental appends refresh facets only once all rows are loaded.
                    if (!incrementalAppend || IncrementalComplete)
                    {
                        await RefreshFacetsAsync(query);
                    }
                    // Checked again because RefreshFacetsAsync awaited and a newer load may have
                    // started meanwhile.
                    if (_disposed || loadVersion != _loadVersion || loadToken.IsCancellationRequested)
                    {
                        return false;
                    }
                    await NotifyLoadProgressAsync();
                    return true;
                }
                return false;
            }
            catch
            {
                // Only the current load may set the error state, and preserveOnFailure leaves the
                // previous rows in place.
                if (!_disposed && loadVersion == _loadVersion && !preserveOnFailure)
                {
                    _error = true;
                    _result = FSGridResult<TItem>.Empty;
                }
                return false;
            }
            finally
            {
                // Only the latest load clears the flags, so an older call finishing late cannot
                // clear the loading state of a newer one.
                if (loadVersion == _loadVersion)
                {
                    _loading = false;
                    _loadIsAppend = false;
                }
            }
        }

        /// <summary>
        /// Resolved from Services on each access; GetService returns null when the service is not
        /// registered.
        /// </summary>
        private IConfiguration AppConfiguration => Services.GetService<IConfiguration>();
        private NavigationManager AppNavigation => Services.GetService<NavigationManager>();
    }
