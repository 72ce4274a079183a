/*
 * Handles the grid's editor and inline editing, selection, deletion, column visibility and saved
 * preferences. Editor inputs receive values as strings: invariant-culture text for numbers,
 * booleans and dates, and the column's own formatting for everything else. Change events go back
 * through ApplyColumnValue, which parses the raw input according to the column's field type before
 * calling the column's setter. Selection lives in two parallel collections, _selectedKeys and
 * _selectedItems, and every toggle, delete and batch action updates both before raising
 * SelecionadosChanged. Deletion takes two steps: a request fills _deleteItems and sets a pending
 * flag, then confirmation deletes the queued items one at a time, with _operationBusy guarding
 * against overlapping operations.
 */
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Security;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.ComponentModel;
using System.Globalization;

namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem> : FSComponentBase, IDisposable
{
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private IReadOnlyList<string> _columnOrder = Array.Empty<string>();

    // Detalhe expansivel integrado a qualquer FSGrid, sem pagina ou subgrid externa.
    [Parameter]
    public IReadOnlyList<FSGridColumn<FSGridDetailRow>> DetailItems { get; set; } = [];

    [Parameter]
    public IReadOnlyList<FSGridDetailRow> DetailRows { get; set; } = [];
    private readonly HashSet<string> _detailExpanded = new(StringComparer.Ordinal);
    private readonly HashSet<string> _detailSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-parent detail state, keyed with ordinal (case-sensitive) string comparison.
    /// </summary>
    private readonly Dictionary<string, DetailState> _details = new(StringComparer.Ordinal);

    [Parameter]
    public int LimiteRegistrosExportacao { get; set; } = 100_000;

    [Parameter]
    public int TamanhoLoteExportacao { get; set; } = 1_000;

    [Parameter]
    public int LimiteOpcoesFiltro { get; set; } = 200;
    private readonly Dictionary<string, FSGridFacetResult> _facets = new();
    private readonly Dictionary<string, FSGridFacetResult> _facetMenus = new();
    private readonly HashSet<string> _facetErrors = new();
    private readonly HashSet<string> _facetLoading = new();
    private readonly Dictionary<string, int> _facetVersions = new();
    private string _operationKind = "update";

    [Parameter]
    public bool CarregamentoIncrementalAutomatico { get; set; } = true;

    [Parameter]
    public int IntervaloCarregamentoIncrementalMs { get; set; } = 50;

    // Nome do parametro de cursor tecnico na navegacao.
    [Parameter]
    public string ParametroCursorCarregamentoIncremental { get; set; } = "FSCursor";
    private FSGridBatchState<TItem> _batch = new();

    // Preferências podem ser isoladas por instância da grid na mesma página.
    [Parameter]
    public bool IsolarPreferencias { get; set; } = true;
    /// <summary>
    /// Generated once per component instance in the "N" format (32 hex digits, no hyphens), so two
    /// grids on the same page get different values.
    /// </summary>
    private readonly string _preferenceInstance = Guid.NewGuid().ToString("N");

    [Parameter]
    public IReadOnlyList<TItem> Itens { get; set; } = [];

    [Parameter, EditorRequired]
    public IReadOnlyList<FSGridColumn<TItem>> Colunas { get; set; } = [];

    [Parameter]
    public IReadOnlyList<FSGridBatchAction> AcoesLote { get; set; } = [];

    [Parameter]
    public bool Responsivo { get; set; } = true;

    [Parameter]
    public bool Listrado { get; set; } = true;

    [Parameter]
    public bool ComBorda { get; set; } = true;

    [Parameter]
    public bool Hover { get; set; } = true;

    [Description("Preset visual personalizado, consulta ou edicao. Ajusta espacos e controles sem habilitar operacoes, alterar dados ou permissoes.")]
    [Parameter] public string PresetApresentacao { get; set; } = "personalizado";
    [Parameter] public bool ExibirCabecalhoColunas { get; set; } = true;
    [Parameter] public bool HabilitarToolbar { get; set; } = true;
    [Parameter] public bool HabilitarBuscaToolbar { get; set; } = true;
    [Parameter] public string TamanhoModal { get; set; } = "lg";
    [Parameter] public int ModalColunas { get; set; } = 2;
    [Parameter] public string PosicaoColunaEditar { get; set; } = "inicio";
    [Parameter] public string IconeBotaoEditarColuna { get; set; } = "bi bi-pencil-fill";
    [Parameter] public string ClasseCssBotaoEditarColuna { get; set; } = "btn btn-outline-info btn-sm";
    [Parameter] public bool HabilitarAcoesLote { get; set; } = true;
    [Parameter] public bool HabilitarOrdenacao { get; set; } = true;
    [Parameter] public bool HabilitarPaginacao { get; set; } = true;
    [Parameter] public IReadOnlyList<int> OpcoesItensPorPagina { get; set; } = [10, 20, 50, 100];
    [Parameter] public string SeparadorGrupoVisualizacao { get; set; } = "br";
    [Parameter] public bool HabilitarCardMobile { get; set; } = true;
    [Parameter] public int TamanhoLoteCarregamentoIncremental { get; set; } = 100;

    [Parameter]
    public string PreferenceKey { get; set; } = "mivemex-grid";

    [Parameter]
    public string NomeArquivoExportacao { get; set; } = "dados.csv";

    [Parameter]
    public string ExtensoesExportacao { get; set; } = "PDF;CSV;XLSX";

    [Parameter]
    public int ItensPorPagina { get; set; } = 20;

    [Parameter]
    public string MensagemVazia { get; set; } = "Nenhum registro encontrado.";

    [Parameter]
    public string TituloColunaAcoes { get; set; } = "Ações";

    [Parameter]
    public string CabecalhoColunaCssClass { get; set; } = "bg-light fw-bolder";

    [Parameter]
    public string BlocosExternosCssClass { get; set; } = "px-3";

    private FSGridResult<TItem> _result = FSGridResult<TItem>.Empty;
    /// <summary>
    /// _selectedKeys and _selectedItems are kept in step by every selection method here: a key is
    /// added to or removed from both at once.
    /// </summary>
    private readonly HashSet<string> _selectedKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _hiddenColumns = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TItem> _selectedItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by KeySelector, so editing the same row several times leaves a single entry that holds
    /// the latest item reference.
    /// </summary>
    private readonly Dictionary<string, TItem> _inlineDirtyItems = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _filters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FSGridFilter> _advancedFilters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _filterMenuSearch = new(StringComparer.Ordinal);

    /// <summary>
    /// Pending deletion queue; confirmation removes each pair that deletes successfully, so after a
    /// failure only the not-yet-deleted items remain.
    /// </summary>
    private List<KeyValuePair<string, TItem>> _deleteItems = [];
    /// <summary>
    /// While this set has any entry, CloseEditor refuses to close the editor.
    /// </summary>
    private readonly HashSet<string> _uploadsInProgress = new();
    private readonly List<string> _editorErrors = [];

    /// <summary>
    /// Closing is silently refused while a save, a grid operation or any upload is in progress; the
    /// editor simply stays open.
    /// </summary>
    private void CloseEditor()
    {
        if (!_saving && !_operationBusy && _uploadsInProgress.Count == 0)
            _editorOpen = false;
    }

    /// <summary>
    /// Booleans and numbers use invariant text, so 1234.5 becomes "1234.5" rather than a localized
    /// "1234,5", which is the form ApplyColumnValue parses back; every other type uses the column's
    /// culture formatting.
    /// </summary>
    private string NativeEditorValue(FSGridColumn<TItem> column, TItem item)
    {
        return column.FieldType is FSGridFieldType.Checkbox or FSGridFieldType.Switch or FSGridFieldType.BooleanText
            or FSGridFieldType.Integer or FSGridFieldType.Decimal or FSGridFieldType.Currency
            ? Convert.ToString(column.Value(item), CultureInfo.InvariantCulture) ?? string.Empty
            : column.FormatValue(item, Culture);
    }

    /// <summary>
    /// With no item being edited, every editor shows an empty string.
    /// </summary>
    private string EditorValue(FSGridColumn<TItem> column)
    {
        return _editingItem is null ? string.Empty : NativeEditorValue(column, _editingItem);
    }
    /// <summary>
    /// Returns an IBrowserFile's own Name; any other value is turned into text with backslashes
    /// replaced by slashes before Path.GetFileName, so "C:\docs\a.pdf" yields "a.pdf" on any OS.
    /// </summary>
    private string EditorUploadName(FSGridColumn<TItem> column)
    {
        if (_editingItem is null || column.Value(_editingItem) is not { } value) return string.Empty;
        if (value is IBrowserFile file) return file.Name;
        return Path.GetFileName(Convert.ToString(value, Culture)?.Replace('\\', '/') ?? string.Empty);
    }
    /// <summary>
    /// Falls back to the current thread culture when Culture is not a CultureInfo.
    /// </summary>
    private CultureInfo TextCulture => Culture as CultureInfo ?? CultureInfo.CurrentCulture;
    /// <summary>
    /// If no localizer is registered or it returns null, the fallback text is used.
    /// </summary>
    private string LocalizedText(string key, string fallback)
        => Services.GetService<IFSLocalizer>()?.Get(key, fallback) ?? fallback;

    // Datas de banco sempre alimentam <input type="date"|datetime-local>.
    // DateOnly e normalizada separadamente para evitar InvalidCastException no modal.
    private string EditorDateValue(FSGridColumn<TItem> column, bool includeTime)
    {
        // A DateTimeOffset is written in its own clock time with the offset dropped; strings and
        // any other types give an empty input.
        var value = _editingItem is null ? null : column.Value(_editingItem);
        return value switch
        {
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToString(includeTime ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTime dateTime => dateTime.ToString(includeTime ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateOnly dateOnly => dateOnly.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// True for a bool true, for the text "true" in any letter case, or for text exactly "1"; null
    /// and everything else give false.
    /// </summary>
    private bool EditorBoolValue(FSGridColumn<TItem> column)
    {
        if (_editingItem is null) return false;
        var value = column.Value(_editingItem);
        return value is true ||
               value?.ToString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true ||
               value?.ToString() == "1";
    }

    /// <summary>
    /// Splits on semicolons and commas, trimming and dropping blanks, so "a; b,,c" yields a, b and
    /// c.
    /// </summary>
    private IReadOnlyList<string> EditorSelections(FSGridColumn<TItem> column)
        => EditorValue(column)
            .Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Events that arrive while no item is being edited are ignored, and the success result of
    /// ApplyColumnValue is not used.
    /// </summary>
    private void EditorValueChanged(FSGridColumn<TItem> column, ChangeEventArgs args)
    {
        if (_editingItem is not null) ApplyColumnValue(column, _editingItem, args.Value);
    }

    /// <summary>
    /// Stores the IBrowserFile object itself through the setter; no conversion happens here.
    /// </summary>
    private void FileEditorChanged(FSGridColumn<TItem> column, InputFileChangeEventArgs args)
    {
        if (_editingItem is not null && column.SetValue is not null && !column.ReadOnly)
            column.SetValue(_editingItem, args.File);
    }

    // Edição de colunas agregadas/determinísticas é bloqueada apenas neste ponto.
    // A célula continua visualizável e suas demais operações são preservadas.
    private void InlineValueChanged(FSGridColumn<TItem> column, TItem item, ChangeEventArgs args)
    {
        // The row counts as dirty only when ApplyColumnValue actually wrote a value, which
        // requires a setter and a column that is not read-only.
        if (HabilitarEdicaoInlineAberta && !column.BlockInlineEdit && ApplyColumnValue(column, item, args.Value))
            _inlineDirtyItems[KeySelector!(item)] = item;
    }

    // Elementos de terceiros (Html/TextMask) podem não delegar
    // onchange para um único evento. Esta sinalizacao nao converte o valor do JS:
    // apenas habilita o SaveItem apos qualquer interacao.
    private void MarkInlineTemplateDirty(FSGridColumn<TItem> column, TItem item)
    {
        // Marks the row dirty without changing any value, so a later save includes it.
        if (ShouldRenderInlineEditor(column)) _inlineDirtyItems[KeySelector!(item)] = item;
    }

    // Evento isolado de <InputFile>. Nunca chama coluna.Value(item).ToString().
    private void InlineFileChanged(FSGridColumn<TItem> column, TItem item, InputFileChangeEventArgs args)
    {
        // The read-only and setter checks are repeated here because this path bypasses
        // ApplyColumnValue.
        if (HabilitarEdicaoInlineAberta && !column.ReadOnly && !column.BlockInlineEdit && column.SetValue is not null)
        {
            column.SetValue(item, args.File);
            _inlineDirtyItems[KeySelector!(item)] = item;
        }
    }

    /// <summary>
    /// Static counterpart of EditorDateValue for inline cells; it takes the raw value and uses the
    /// same formats.
    /// </summary>
    private static string FormatInlineDate(object? raw, bool includeTime)
        => raw switch
        {
            DateTimeOffset value => value.ToString(includeTime ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTime value => value.ToString(includeTime ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateOnly value => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => string.Empty,
        };

    /// <summary>
    /// Returns false without touching the item when there is no setter or the column is read-only;
    /// otherwise it always writes a value and returns true.
    /// </summary>
    private bool ApplyColumnValue(FSGridColumn<TItem> column, TItem item, object? raw)
    {
        if (column.SetValue is null || column.ReadOnly) return false;
        // Layouts numericos visuais como tel-number nao alteram o tipo
        // canonico do campo. O valor e parseado pelo tipo da coluna, nao pelo HTML.
        object? normalized = column.FieldType switch
        {
            FSGridFieldType.Html => FSHtmlSecurity.SanitizeHtml(raw?.ToString(), true),
            FSGridFieldType.Integer => int.TryParse(raw?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null,
            FSGridFieldType.Decimal or FSGridFieldType.Currency => decimal.TryParse(raw?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
            FSGridFieldType.Date or FSGridFieldType.DateTime => DateTime.TryParse(raw?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
            FSGridFieldType.Checkbox or FSGridFieldType.Switch or FSGridFieldType.BooleanText => raw is bool b && b,
            FSGridFieldType.CheckList or FSGridFieldType.MultiSelect or FSGridFieldType.Tags when raw is string[] values => string.Join(";", values),
            _ => raw is null ? null : column.NormalizeInput(raw.ToString() ?? string.Empty, TextCulture)
        };
        // A failed parse still reaches the setter as null; for example, "12a" in an Integer column
        // or "1,5" in a Decimal column clears the field.
        column.SetValue(item, normalized);
        return true;
    }

    /// <summary>
    /// A single-row request replaces any previous deletion queue rather than adding to it.
    /// </summary>
    private void RequestDelete(TItem item)
    {
        // Confirmação explícita impede remoção por clique acidental.
        if (_operationBusy) return;
        // Clears the previous result so the confirmation starts without stale feedback.
        _lastOperationResult = null;
        _deleteItems = [new(KeySelector!(item), item)];
        _selectedDeletePending = true;
    }

    private Task ExportCsvAsync() => ExportAsync("CSV");
    private Task ExportXlsxAsync() => ExportAsync("XLSX");
    private Task ExportPdfAsync() => ExportAsync("PDF");
    /// <summary>
    /// Opening either menu closes the other one.
    /// </summary>
    private void ToggleExportMenu() { _exportMenuOpen = !_exportMenuOpen; _columnMenuOpen = false; }
    private void ToggleColumnMenu() { _columnMenuOpen = !_columnMenuOpen; _exportMenuOpen = false; }
    /// <summary>
    /// The filter panel's visibility is saved as a preference after each toggle.
    /// </summary>
    private async Task ToggleFilters()
    {
        _filtersVisible = !_filtersVisible;
        await SavePreferencesAsync();
    }

    private void RequestSelectedDelete()
    {
        // Exclusão em lote parte da seleção e evita recarga completa antes de terminar.
        if (_operationBusy) return;
        // An empty selection shows a warning instead of opening the confirmation.
        if (_selectedItems.Count == 0)
        {
            _selectionWarning = true;
            return;
        }
        if (_selectedItems.Count > 0)
        {
            _lastOperationResult = null;
            // Copies the selected pairs into a new list, so later selection changes do not alter
            // the queue.
            _deleteItems = _selectedItems.ToList();
            _selectedDeletePending = true;
        }
    }

    private void CancelSelectedDelete()
    {
        if (_operationBusy) return;
        _selectedDeletePending = false;
        _deleteItems.Clear();
    }

    private async Task ConfirmSelectedDeleteAsync()
    {
        // A única chamada assíncrona da operação em lote é sequencial.
        if (_operationBusy || _deleteItems.Count == 0) return;
        _operationBusy = true;
        BeginOperation(_deleteItems.Count);
        try
        {
            var committed = false;
            // Iterates over a copy because successful pairs are removed from _deleteItems inside
            // the loop.
            foreach (var pair in _deleteItems.ToArray())
            {
                var result = await ExecuteCrudAsync(new("delete", pair.Value, pair.Key));
                // Stops at the first failure. For example, with three queued rows where the second
                // fails, the first is removed, two stay queued and the confirmation stays pending
                // so it can be retried.
                if (!result.Success)
                    break;
                _deleteItems.Remove(pair);
                _selectedKeys.Remove(pair.Key);
                _selectedItems.Remove(pair.Key);
                committed = true;
            }
            _selectedDeletePending = _deleteItems.Count > 0;
            // Refreshes only when at least one delete succeeded.
            if (committed) await RefreshCommittedAsync();
            // A failing selection callback only sets _notificationFailed; the exception is not
            // rethrown.
            try { await NotifySelectionAsync(); }
            catch { _notificationFailed = true; }
        }
        finally
        {
            // Runs even if a delete throws, so the busy flag never stays set and feedback is
            // always published.
            _operationBusy = false;
            PublishOperationFeedback();
        }
    }

    private async Task ToggleCardModeAsync()
    {
        // Card mode is saved as a preference after each toggle.
        _cardMode = !_cardMode;
        await SavePreferencesAsync();
    }

    private async Task ToggleColumnAsync(string name, ChangeEventArgs args)
    {
        // Ocultação é preferência visual. Coluna inexistente é ignorada e a última
        // coluna visível permanece disponível para não produzir uma grade vazia.
        var column = Colunas.FirstOrDefault(column => column.Name == name);
        if (column is null || !CanToggleColumn(column)) return;
        // Only a bool true shows the column; any other value hides it.
        if (args.Value is true) _hiddenColumns.Remove(name); else _hiddenColumns.Add(name);
        await SavePreferencesAsync();
    }

    private async Task SavePreferencesAsync()
    {
        // Does nothing when preferences are disabled or have not been loaded yet.
        if (!HabilitarPreferencias || !_preferencesLoaded) return;
        // Stored hidden names are filtered to columns that still exist and can be toggled, so
        // names of removed or locked columns are dropped from the saved data.
        var securedHidden = _hiddenColumns.Where(name =>
        {
            var column = Colunas.FirstOrDefault(column => column.Name == name);
            return column is not null && CanToggleColumn(column);
        }).ToArray();
        // The advanced filters are copied into a new dictionary before being sent with the other
        // preferences.
        await JS.InvokeVoidAsync("MIVEMEX_Core.gridPreferences.save", ResolvedPreferenceKey,
            new FSGridPreferences(ItensPorPagina, _cardMode, securedHidden, 2, _search, _pageIndex, _sortColumn, _sortDirection, new Dictionary<string, FSGridFilter>(_advancedFilters), _filtersVisible, OrderedColumns.Select(column => column.Name).ToArray()) { PresetApresentacao = EffectivePresentationPreset });
    }

    private async Task ToggleItemAsync(TItem item, ChangeEventArgs args)
    {
        if (_operationBusy || !SelectionEnabled) return;
        var key = KeySelector!(item);
        // Bindings boolean podem produzir object, string ou bool dependendo do browser.
        if (args.Value is true) { if (SingleSelectionMode) { _selectedKeys.Clear(); _selectedItems.Clear(); } _selectedKeys.Add(key); _selectedItems[key] = item; }
        else { _selectedKeys.Remove(key); _selectedItems.Remove(key); }
        await NotifySelectionAsync();
    }

    private async Task TogglePageAsync(ChangeEventArgs args)
    {
        if (_operationBusy || SingleSelectionMode || !HabilitarSelecaoMassa) return;
        // Applies only to the rows of the current result; selections made on other pages stay as
        // they are.
        foreach (var item in _result.Items)
        {
            var key = KeySelector!(item);
            if (args.Value is true) { _selectedKeys.Add(key); _selectedItems[key] = item; }
            else { _selectedKeys.Remove(key); _selectedItems.Remove(key); }
        }
        await NotifySelectionAsync();
    }

    /// <summary>
    /// Sends a new array snapshot of the selected items.
    /// </summary>
    private Task NotifySelectionAsync()
        => SelecionadosChanged.InvokeAsync(_selectedItems.Values.ToArray());
    
    private async Task ExecuteBatchActionAsync(FSGridBatchAction action)
    {
        // Actions that require a selection are skipped silently when nothing is selected; other
        // actions run even with an empty selection.
        if (action.RequiresSelection && _selectedItems.Count == 0) return;
        await OnBatchOperation.InvokeAsync(new(action.Key, _selectedItems.Values.ToArray()));
        // The selection is cleared only after the callback has finished, and only when
        // LimparSelecaoAposAcao is set.
        if (LimparSelecaoAposAcao)
        {
            _selectedKeys.Clear();
            _selectedItems.Clear();
            await NotifySelectionAsync();
        }
    }

    /// <summary>
    /// A Width of "120px" gives "width:120px"; a blank width gives null, which makes Blazor omit
    /// the style attribute.
    /// </summary>
    private static string? WidthStyle(FSGridColumn<TItem> column)
        => string.IsNullOrWhiteSpace(column.Width) ? null : "width:" + column.Width;

    /// <summary>
    /// Each new state starts in loading mode with no rows, its own CancellationTokenSource and a
    /// unique element id made of "fs-grid-detail-" followed by 32 hex digits.
    /// </summary>
    private sealed class DetailState
    {
        public DetailState(TItem parent) { Parent = parent; Id = "fs-grid-detail-" + Guid.NewGuid().ToString("N"); Cancellation = new(); Rows = []; Loading = true; }
        public TItem Parent { get; }
        public string Id { get; }
        public CancellationTokenSource Cancellation { get; }
        public IReadOnlyList<FSGridDetailRow> Rows { get; set; }
        public bool Loading { get; set; }
        public bool Running { get; set; }
        public bool Failed { get; set; }
    }
}
