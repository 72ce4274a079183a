/*
 * Manages this grid's deferred first load, its per-user preference key and the restoring of saved
 * view state through JS interop, committed reloads, the option, upload, tag and rich-text editor
 * fragments, modal editor validation and saving, composed visual cells, and incremental batch
 * loading. PreparePreferenceIdentityAsync resolves the storage key. EnsurePreferencesAsync reads
 * saved state under that key and then calls LoadAsync, and a later key change wipes the view state
 * first. For incremental loading, EnsureIncremental starts PumpIncrementalAsync, which calls
 * AppendIncrementalAsync on the renderer's dispatcher. Shared flags such as _disposed,
 * _operationBusy and _loadedAny gate most entry points, and _loadVersion marks results from
 * superseded loads as stale.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Security.Claims;
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Localization;

namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem> : FSComponentBase, IDisposable
{
    /// <summary>
    /// When true, the automatic first load waits for InicializarAsync; InitializationDeferred stays
    /// true only until a request is made or any data has loaded.
    /// </summary>
    [Parameter]
    public bool AdiarInicializacao { get; set; }

    // Activation is deferred when requested.
    private bool InitializationDeferred => AdiarInicializacao && !_initializationRequested && !_loadedAny;
    /// <summary>
    /// Public trigger for a deferred load. It returns false when the grid is disposed or a call is
    /// already running, true at once if data was already loaded, and otherwise the LoadAsync
    /// result. _initializationRequested stays set even after a failed load, so deferral ends either
    /// way.
    /// </summary>
    public async Task<bool> InicializarAsync()
    {
        if (_disposed || _initializing) return false;
        if (_loadedAny) return true;
        _initializationRequested = true;
        _initializing = true;
        try
        {
            var success = await LoadAsync();
            // InvokeAsync is used because a host may call this from outside the renderer's
            // dispatcher.
            if (!_disposed) await InvokeAsync(StateHasChanged);
            return success;
        }
        finally { _initializing = false; }
    }

    /// <summary>
    /// When set, this value is the user part of the preference identity and the authentication
    /// provider is not queried for it.
    /// </summary>
    [Parameter]
    public string? ChaveUsuarioPreferencias { get; set; }

    /// <summary>
    /// Falls back to PreferenceKey until PreparePreferenceIdentityAsync has resolved a key.
    /// </summary>
    private string? ResolvedPreferenceKey => _resolvedPreferenceKey ?? PreferenceKey;

    /// <summary>
    /// Resolves the preference storage key. With IsolarPreferencias it combines the key, component,
    /// page and user through FSGridPreferenceIdentity.Resolve; otherwise it uses the bare
    /// PreferenceKey. The first resolution only stores the key and marks preferences unloaded. A
    /// later switch to a different key also tears down the whole view state, so one user's filters,
    /// sort and selection never carry into another's.
    /// </summary>
    private async Task PreparePreferenceIdentityAsync()
    {
        if (!HabilitarPreferencias || _operationBusy) return;
        _preferenceDefaultPageSize ??= ItensPorPagina;
        var user = ChaveUsuarioPreferencias;
        var authentication = Services.GetService<AuthenticationStateProvider>();
        // The change handler is attached only once, the first time a provider is found.
        if (_preferenceAuthentication is null && authentication is not null)
        {
            _preferenceAuthentication = authentication;
            authentication.AuthenticationStateChanged += PreferenceAuthenticationChanged;
        }
        if (user is null)
        {
            // Fallback order for the user part: the explicit parameter, then "anonymous" when not
            // authenticated, then NameIdentifier, "sub", the identity name, and finally
            // _preferenceInstance.
            user = "anonymous";
            if (authentication is not null)
            {
                // If reading the authentication state throws InvalidOperationException, the
                // per-instance value becomes the user part.
                try
                {
                    var principal = (await authentication.GetAuthenticationStateAsync()).User;
                    if (principal.Identity?.IsAuthenticated == true)
                        user = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? principal.FindFirst("sub")?.Value ?? principal.Identity.Name ?? _preferenceInstance;
                }
                catch (InvalidOperationException) { user = _preferenceInstance; }
            }
        }
        // Component part: Id when not blank, otherwise PreferenceKey when it differs from the
        // default "mivemex-grid", otherwise _preferenceInstance. For example, an empty Id with
        // PreferenceKey "orders" gives "orders".
        var component = !string.IsNullOrWhiteSpace(Id) ? Id!
            : PreferenceKey != "mivemex-grid" ? PreferenceKey : _preferenceInstance;
        // Page part: only the path of the current URL, so /vendas?x=1 and /vendas?x=2 share
        // preferences; with no navigation service, the item type's full name is used.
        var page = AppNavigation is not null ? new Uri(AppNavigation.Uri).AbsolutePath : typeof(TItem).FullName ?? "grid";
        var resolved = IsolarPreferencias
            ? FSGridPreferenceIdentity.Resolve(PreferenceKey, component, page, user)
            : PreferenceKey;
        if (_resolvedPreferenceKey == resolved) return;

        // It counts as a change only when a key had already been resolved before.
        var changed = _resolvedPreferenceKey is not null;
        _resolvedPreferenceKey = resolved;
        _preferencesLoaded = false;
        if (!changed) return;

        // Stops the export, the incremental pump and the running load, and bumps _loadVersion so
        // any in-flight result is treated as stale.
        CancelExport();
        CancelIncremental();
        _loadCancellation?.Cancel();
        _loadVersion++;
        // The grid is treated as never loaded under the new key.
        _loadedAny = false;
        _preferredPresentation = null;
        _sortColumn = _search = _groupColumn = null;
        _sortDirection = FSGridSortDirection.None;
        _pageIndex = 0;
        _cardMode = false;
        _filtersVisible = false;
        _filters.Clear();
        _advancedFilters.Clear();
        _hiddenColumns.Clear();
        _columnOrder = [];
        _inlineDirtyItems.Clear();
        _filterMenuSearch.Clear();
        _editorOpen = false;
        _selectedKeys.Clear();
        _selectedItems.Clear();
        // Selection is cleared and listeners are notified before the result is emptied.
        await NotifySelectionAsync();
        _result = FSGridResult<TItem>.Empty;
        ResetDetailsForRows(false);

        ItensPorPagina = _preferenceDefaultPageSize.Value;
    }


    /// <summary>
    /// Fire-and-forget so the authentication event is not blocked; a new user may produce a new key
    /// and reset the view.
    /// </summary>
    private void PreferenceAuthenticationChanged(Task<AuthenticationState> state)
    {
        if (!_disposed) _ = RefreshPreferenceIdentityAsync();
    }

    /// <summary>
    /// Runs the identity refresh and a re-render on the renderer's dispatcher.
    /// ObjectDisposedException is swallowed, and so is InvalidOperationException but only once the
    /// grid is disposed.
    /// </summary>
    private async Task RefreshPreferenceIdentityAsync()
    {
        try
        {
            await InvokeAsync(async () =>
            {
                await PreparePreferenceIdentityAsync();
                StateHasChanged();
            });
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) when (_disposed) { }
    }

    /// <summary>
    /// Applies saved preferences once per resolved key and then loads data. The identity is
    /// prepared first because a key change clears _preferencesLoaded and so forces a fresh read.
    /// </summary>
    private async Task EnsurePreferencesAsync()
    {
        if (!HabilitarPreferencias || _operationBusy || _disposed) return;
        await PreparePreferenceIdentityAsync();
        if (_preferencesLoaded) return;
        // The key is captured before the JS call; if the key changes meanwhile, for example after
        // a login, the stale preferences are discarded.
        var key = ResolvedPreferenceKey!;
        var preferences = await JS.InvokeAsync<FSGridPreferences?>("MIVEMEX_Core.gridPreferences.load", key);
        if (_disposed || key != ResolvedPreferenceKey) return;
        if (preferences is not null)
        {
            // Only these three preset names are accepted; any other value leaves
            // _preferredPresentation untouched.
            if (preferences.PresetApresentacao is "personalizado" or "consulta" or "edicao")
                _preferredPresentation = preferences.PresetApresentacao;

            _columnOrder = FSGridColumnOrder.Resolve(Colunas.Select(column => column.Name), preferences.ColumnOrder);
            ItensPorPagina = Math.Max(1, preferences.PageSize);
            _cardMode = preferences.CardMode;
            // Adds to the existing hidden set rather than replacing it, keeping only names of
            // current columns that CanToggleColumn allows.
            _hiddenColumns.UnionWith((preferences.HiddenColumns ?? Array.Empty<string>()).Where(name => Colunas.FirstOrDefault(column => column.Name == name) is { } column && CanToggleColumn(column)));
            _search = preferences.Search;
            _pageIndex = Math.Max(0, preferences.PageIndex);
            // The sort column and direction are restored together, and only if the saved column
            // still exists.
            if (Colunas.Any(column => column.Name == preferences.SortColumn))
            {
                _sortColumn = preferences.SortColumn;
                _sortDirection = preferences.SortDirection;
            }
            _filtersVisible = preferences.FiltersVisible;
            // Advanced filters are kept only for existing columns marked Filterable.
            if (preferences.AdvancedFilters is not null)
                foreach (var pair in preferences.AdvancedFilters.Where(pair => Colunas.Any(column => column.Name == pair.Key && column.Filterable)))
                    _advancedFilters[pair.Key] = pair.Value;
        }
        // Set even when nothing was saved (null), so the JS read is not repeated for this key.
        _preferencesLoaded = true;
        await LoadAsync();
        if (!_disposed) StateHasChanged();
    }

    /// <summary>
    /// Public reload; it returns false without loading while another operation holds
    /// _operationBusy.
    /// </summary>
    public async Task<bool> ReloadAsync()
    {
        if (_operationBusy) return false;
        var success = await RefreshCommittedAsync();
        await InvokeAsync(StateHasChanged);
        return success;
    }

    /// <summary>
    /// Reloads committed data and reapplies pending inline edits. Any exception from the load marks
    /// the refresh as failed. A failed preference save only sets _notificationFailed and does not
    /// fail the refresh.
    /// </summary>
    private async Task<bool> RefreshCommittedAsync()
    {
        try
        {
            var success = await LoadAsync(true, true);
            _refreshFailed = !success;
            if (!_refreshFailed)
            {
                // Rows that have unsaved inline edits are replaced, by key, with their edited
                // copies so the reload does not discard them.
                _result = _result with
                {
                    Items = _result.Items.Select(item => _inlineDirtyItems.TryGetValue(KeySelector!(item), out var inline) ? inline : item).ToArray()
                };
                // Selected entries are pointed at the fresh instances that have the same key.
                foreach (var item in _result.Items)
                {
                    var key = KeySelector!(item);
                    if (_selectedKeys.Contains(key)) _selectedItems[key] = item;
                }
                try { await SavePreferencesAsync(); }
                catch { _notificationFailed = true; }
            }
        }
        catch { _refreshFailed = true; }
        return !_refreshFailed;
    }

    /// <summary>
    /// Builds the option editor; each change goes to the inline path or the modal path depending on
    /// inline.
    /// </summary>
    private RenderFragment OptionEditor(FSGridColumn<TItem> column, TItem item, bool inline = false)
        => builder =>
        {
            builder.OpenComponent<FSGridOptionEditor<TItem>>(0);
            builder.AddAttribute(1, nameof(FSGridOptionEditor<TItem>.Column), column);
            builder.AddAttribute(2, nameof(FSGridOptionEditor<TItem>.Value), column.FormatValue(item, Culture));
            builder.AddAttribute(3, nameof(FSGridOptionEditor<TItem>.ValueChanged), EventCallback.Factory.Create<string?>(this, value =>
            {
                if (inline) InlineValueChanged(column, item, new ChangeEventArgs { Value = value });
                else ApplyColumnValue(column, item, value);
            }));
            builder.CloseComponent();
        };

    private RenderFragment UploadEditor(FSGridColumn<TItem> column, TItem item, bool inline = false)
        => builder =>
        {
            // Identifies this upload in _uploadsInProgress: row key "42" with column "Foto" gives
            // "42|Foto", and in the modal it gives "modal|Foto". SaveEditorAsync refuses to save
            // while any token is present.
            var token = (inline ? KeySelector!(item) : "modal") + "|" + column.Name;

            builder.OpenComponent<FSGridUpload<TItem>>(0);
            builder.AddAttribute(1, nameof(FSGridUpload<TItem>.Column), column);
            // A stored file is passed by its Id; any other value is passed as its formatted text.
            builder.AddAttribute(2, nameof(FSGridUpload<TItem>.Value),
                column.Value(item) is MIVEMEX.Core.Files.FSStoredFile current
                    ? current.Id
                    : column.FormatValue(item, Culture));
            builder.AddAttribute(3, nameof(FSGridUpload<TItem>.ValueChanged), EventCallback.Factory.Create<string?>(this, value =>
            {
                if (inline) InlineValueChanged(column, item, new ChangeEventArgs { Value = value });
                else ApplyColumnValue(column, item, value);
            }));
            builder.AddAttribute(12, nameof(FSGridUpload<TItem>.RecordLabel), RecordLabel(item));
            // Adds the token when an upload starts and removes it when it ends.
            builder.AddAttribute(4, nameof(FSGridUpload<TItem>.BusyChanged), EventCallback.Factory.Create<bool>(this, busy =>
            {
                if (busy) _uploadsInProgress.Add(token);
                else _uploadsInProgress.Remove(token);
            }));
            builder.CloseComponent();
        };

    private RenderFragment TagEditor(FSGridColumn<TItem> column, TItem item, bool inline = false)
        => builder =>
        {
            builder.OpenComponent<FSTagBox>(0);
            // Including the row key keeps the element ids of inline tag editors distinct per row.
            builder.AddAttribute(1, "Id", $"{EffectiveId}_{(inline ? KeySelector!(item) : "modal")}_{column.Name}_tags");
            builder.AddAttribute(2, "ValorComponente", column.FormatValue(item, Culture));
            builder.AddAttribute(3, "ValorComponenteChanged", EventCallback.Factory.Create<string?>(this, value =>
            {
                if (inline)
                    InlineValueChanged(column, item, new ChangeEventArgs { Value = value });
                else
                    ApplyColumnValue(column, item, value);
            }));
            // Option texts are localized when an IFSLocalizer is registered; `with` makes copies,
            // so the column's own options are left unchanged.
            builder.AddAttribute(4, "Opcoes", column.ResolvedOptions
                .Select(option => option with { Text = column.OptionText(option.Value, Services.GetService(typeof(IFSLocalizer)) as IFSLocalizer) })
                .ToArray());
            builder.AddAttribute(5, "MaxTags", column.MaxTags);
            builder.AddAttribute(6, "PermitirNovasTags", column.PermitirNovasTags);
            builder.AddAttribute(7, "Separador", column.Separador);
            builder.AddAttribute(8, "TagModo", column.TagModo);
            builder.AddAttribute(9, "TagMogo", column.TagMogo);
            builder.AddAttribute(10, "CoresTags", column.CoresTags);
            builder.AddAttribute(11, "CorTagPadrao", column.CorTagPadrao);
            builder.AddAttribute(12, "CorTextoTagPadrao", column.CorTextoTagPadrao);
            builder.AddAttribute(13, "CoresAutomaticas", false);
            // The bg-secondary tag class is applied only in the modal editor.
            builder.AddAttribute(14, "ClasseCssTag", inline ? null : "bg-secondary");
            builder.AddAttribute(15, "OptionProvider", column.OptionProvider);
            builder.AddAttribute(16, "ContextoBusca", column.ContextoBusca);
            builder.AddAttribute(17, "MinimoCaracteresBusca", column.MinimoCaracteresBusca);
            builder.AddAttribute(18, "LimiteSugestoes", column.LimiteSugestoes);
            builder.AddAttribute(19, "Obrigatoria", column.Required);
            builder.AddAttribute(20, "PosicaoTitulo", "topo");
            builder.CloseComponent();
        };

    private RenderFragment RichEditor(FSGridColumn<TItem> column, TItem item, bool inline = false)
        => builder =>
        {
            builder.OpenComponent<MIVEMEX.Core.Components.FSHTMLEditor>(0);
            // Uses the same per-row id scheme as the tag editor, with an _html suffix.
            builder.AddAttribute(1, "Id", $"{EffectiveId}_{(inline ? KeySelector!(item) : "modal")}_{column.Name}_html");
            builder.AddAttribute(2, "ValorComponente", column.FormatValue(item, Culture));
            builder.AddAttribute(3, "ValorComponenteChanged", EventCallback.Factory.Create<string?>(this, value =>
            {
                if (inline)
                    InlineValueChanged(column, item, new ChangeEventArgs { Value = value });
                else
                    ApplyColumnValue(column, item, value);
            }));
            builder.AddAttribute(4, "Obrigatoria", column.Required);
            builder.AddAttribute(5, "MaxLength", column.MaxLength);
            builder.AddAttribute(6, "PosicaoTitulo", "topo");
            builder.AddAttribute(7, "PermitirUploadImagem", false);
            builder.AddAttribute(8, "AlturaEditor", "220px");
            builder.CloseComponent();
        };

    /// <summary>
    /// Explicit form model used for the editor. When supplied by the host,
    /// the grid validates that exact instance instead of the presentation row.
    /// </summary>
    [Parameter]
    public Func<TItem, EditContext>? EditorEditContextFactory { get; set; }

    /// <summary>
    /// Optional domain validation hook. Return false to block saving.
    /// </summary>
    [Parameter]
    public Func<TItem, Task<bool>>? ValidateEditorAsync { get; set; }

    private string EditorFormId => EffectiveId + "_editor_form";

    /// <summary>
    /// Clears old errors and builds the EditContext from the host factory, or wraps the editing
    /// item. _editingItem must be set before this is called.
    /// </summary>
    private void InitializeEditorValidation()
    {
        _editorErrors.Clear();
        _editorContext = EditorEditContextFactory?.Invoke(_editingItem!) ?? new EditContext(_editingItem!);
    }

    /// <summary>
    /// Saves the modal editor. It skips when a save is running, another operation is busy, an
    /// upload is in progress or no item is being edited. Column rules, data annotations, the
    /// EditContext and the browser check all run before the first early return, so every message is
    /// collected together. The host hook runs only when all of these pass.
    /// </summary>
    private async Task SaveEditorAsync()
    {
        if (_saving || _operationBusy || _uploadsInProgress.Count > 0 || _editingItem is null) return;
        _operationBusy = _saving = true;
        BeginOperation(1);
        _editorErrors.Clear();
        try
        {
            foreach (var column in EditorColumns.Where(column => !FSGridValidation.IsValid(column, _editingItem)))
                _editorErrors.Add(column.Title + ": " + LocalizedText("grid.invalid_field", "Valor obrigatório ou fora dos limites permitidos."));

            var results = new List<ValidationResult>();
            // When a host EditContext exists, its model is validated instead of the editing row.
            var model = _editorContext?.Model ?? _editingItem;
            Validator.TryValidateObject(model, new ValidationContext(model), results, validateAllProperties: true);
            _editorErrors.AddRange(results.Select(result => result.ErrorMessage ?? LocalizedText("common.required", "Campo obrigatório.")));

            if (_editorContext?.Validate() == false)
                _editorErrors.AddRange(_editorContext.GetValidationMessages());

            // The browser-side check runs even when errors were already collected; either kind of
            // failure stops the save.
            var html5 = await JS.InvokeAsync<bool>("MIVEMEX_Core.gridValidateEditor", EditorFormId);
            if (_editorErrors.Count > 0 || !html5) return;

            if (ValidateEditorAsync is not null && !await ValidateEditorAsync(_editingItem))
            {
                _editorErrors.Add(LocalizedText("common.required", "Campo obrigatório."));
                return;
            }

            // An insert passes a null key, and an update passes the edited item's key.
            var operationResult = await ExecuteCrudAsync(new FSGridOperation<TItem>(_editingNew ? "insert" : "update", _editingItem, _editingNew ? null : KeySelector!(_editingItem)));
            if (operationResult.Success)
            {
                // The editor closes only after a successful operation; the refresh's own result is
                // not checked here.
                await RefreshCommittedAsync();
                _editorOpen = false;
            }
        }
        finally { _operationBusy = _saving = false; PublishOperationFeedback(); }
    }

    /// <summary>
    /// Renders one span per member column. In a grouped visual column the values are separated by
    /// hr when SeparadorGrupoVisualizacao is "hr" (case-insensitive) and by br otherwise.
    /// </summary>
    private RenderFragment VisualDisplayValue(FSGridVisualColumn<TItem> visual, TItem item)
        => builder =>
        {
            var rendered = false;
            foreach (var column in visual.Columns)
            {
                // In a composed group, a blank component is skipped together
                // with its own separator.
                if (visual.Grouped && !ExibirCamposVaziosGrupoVisualizacao && string.IsNullOrWhiteSpace(column.FormatValue(item, Culture)))
                    continue;
                // Separators go only between rendered values: columns A, blank B and C with
                // empty-hiding on render as A, br, C.
                if (rendered && visual.Grouped)
                {
                    builder.OpenElement(0, string.Equals(SeparadorGrupoVisualizacao, "hr", StringComparison.OrdinalIgnoreCase) ? "hr" : "br");
                    builder.CloseElement();
                }
                builder.OpenElement(1, "span");
                builder.SetKey(column.Name);
                builder.AddAttribute(2, "class", "fs-grid-visual-value");
                builder.AddAttribute(3, "data-field", column.Name);
                if (visual.Grouped && column.ShowTitleInVisualGroup)
                {
                    builder.OpenElement(4, "span");
                    builder.AddAttribute(5, "class", "fs-grid-visual-group-title");
                    builder.AddContent(6, column.Title + ": ");
                    builder.CloseElement();
                }
                builder.AddContent(7, DisplayValue(column, item, false));
                builder.CloseElement();
                rendered = true;
            }
        };

    /// <summary>
    /// Cancels and disposes the pump's token source and forgets the task; with no pump, the
    /// null-conditional calls do nothing.
    /// </summary>
    private void CancelIncremental()
    {
        _incrementalCancellation?.Cancel();
        _incrementalCancellation?.Dispose();
        _incrementalCancellation = null;
        _incrementalTask = null;
    }
    /// <summary>
    /// Besides stopping the pump, a running append load is cancelled and _loadVersion is bumped so
    /// its result is ignored. _incrementalBusy is cleared here because AppendIncrementalAsync's
    /// finally no longer clears it once the version has changed.
    /// </summary>
    private void PauseIncremental()
    {
        _incrementalPaused = true;
        CancelIncremental();
        if (_loadIsAppend)
        {
            _loadCancellation?.Cancel();
            _loadVersion++;
            _incrementalBusy = false;
        }
    }
    /// <summary>
    /// Clears both pause and error; automatic mode restarts the pump, and manual mode appends
    /// exactly one batch.
    /// </summary>
    private async Task ResumeIncremental()
    {
        _incrementalPaused = false;
        _incrementalError = false;
        if (CarregamentoIncrementalAutomatico) EnsureIncremental();
        else await AppendIncrementalAsync();
    }
    private Task ToggleIncrementalAsync()
    {
        if (_incrementalPaused) return ResumeIncremental();
        PauseIncremental();
        return Task.CompletedTask;
    }
    /// <summary>
    /// The final check prevents a second pump while one is still running.
    /// </summary>
    private void EnsureIncremental()
    {
        if (_disposed || !IncrementalEnabled || !CarregamentoIncrementalAutomatico || !_loadedAny || _loading || _incrementalPaused || _incrementalError || IncrementalComplete || _incrementalTask is { IsCompleted: false }) return;
        _incrementalCancellation = new CancellationTokenSource();
        _incrementalTask = PumpIncrementalAsync(_incrementalCancellation.Token);
    }
    private async Task PumpIncrementalAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && !_disposed && CarregamentoIncrementalAutomatico && !_incrementalPaused && !IncrementalComplete)
            {
                // The interval is clamped: 8000 becomes 5000, and -10 becomes 0.
                await Task.Delay(Math.Clamp(IntervaloCarregamentoIncrementalMs, 0, 5000), token);
                await InvokeAsync(async () =>
                {
                    // The token is checked again after the delay, because a pause may have
                    // happened while waiting.
                    if (!token.IsCancellationRequested)
                    {
                        await AppendIncrementalAsync();
                        if (!_disposed) StateHasChanged();
                    }
                });
                // AppendIncrementalAsync has already paused on failure, so the loop ends here.
                if (_incrementalError) break;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch
        {
            // Any other exception, unless the grid was disposed or the token cancelled, marks an
            // error and pauses the pump.
            if (!_disposed && !token.IsCancellationRequested)
            {
                _incrementalError = true;
                _incrementalPaused = true;
                await InvokeAsync(StateHasChanged);
            }
        }
    }
    /// <summary>
    /// Appends the next batch. requestVersion is compared with _loadVersion after the load; if a
    /// pause or another load changed the version, the result is treated as stale and no error is
    /// raised.
    /// </summary>
    private async Task AppendIncrementalAsync()
    {
        if (_incrementalBusy || _disposed || !IncrementalEnabled || IncrementalComplete) return;
        _incrementalBusy = true;
        var previous = _result.Items.Count;
        var requestVersion = _loadVersion + 1;
        try
        {
            var success = await LoadAsync(true, false, true);
            if (_disposed || requestVersion != _loadVersion) return;
            // A batch that adds no rows while loading is not complete counts as a failure: 100
            // rows before and 100 after sets the error and pauses, so the pump does not repeat the
            // same request.
            if ((!success || (_result.Items.Count <= previous && !IncrementalComplete)) && !_incrementalPaused)
            {
                _incrementalError = true;
                _incrementalPaused = true;
            }
        }
        finally
        {
            // Cleared only when the version is unchanged; otherwise PauseIncremental or the
            // superseding load owns the flag.
            if (requestVersion == _loadVersion) _incrementalBusy = false;
        }
    }
    /// <summary>
    /// Gets a batch from one of three sources: an incremental provider directly, the in-memory
    /// Itens through FSGridBatchProcessor when there is no provider, or a plain provider emulated
    /// by offset paging.
    /// </summary>
    private async Task<FSGridBatchResult<TItem>?> QueryBatchAsync(FSGridBatchQuery request, CancellationToken token)
    {
        if (Provider is IFSGridIncrementalProvider<TItem> incremental) return await incremental.QueryBatchAsync(request, token);
        if (Provider is null) return FSGridBatchProcessor.Apply(Itens, Colunas, request, KeySelector!, Culture);
        // Cursor-based requests need an incremental provider; plain paging cannot serve them.
        if (request.Cursor is not null || !string.IsNullOrWhiteSpace(request.CursorField)) throw new InvalidOperationException("A cursor provider is required");
        // Offset 100 with limit 50 gives PageIndex 2. With 50 rows returned and a total of 180,
        // 150 < 180 reports that more rows remain.
        var page = await Provider.QueryAsync(request.Query with { Offset = request.Offset, PageSize = request.Limit, PageIndex = request.Offset / request.Limit }, token);
        return new FSGridBatchResult<TItem>(page.Items, request.Offset + page.Items.Count < page.TotalCount, page.TotalCount, null);
    }
    /// <summary>
    /// Raises the progress event on every call and the completion event once while
    /// _completionNotified is unset; an exception from either handler pauses incremental loading
    /// with an error.
    /// </summary>
    private async Task NotifyLoadProgressAsync()
    {
        if (!IncrementalEnabled) return;
        try
        {
            await OnProgressoCarregamento.InvokeAsync(LoadProgress);
            if (IncrementalComplete && !_completionNotified)
            {
                _completionNotified = true;
                await CarregamentoConcluido.InvokeAsync(LoadProgress);
            }
        }
        catch
        {
            _incrementalError = true;
            _incrementalPaused = true;
        }
    }
}
