/*
 * Renders and drives a generic Blazor data grid through RenderTreeBuilder fragments. It turns the
 * loaded result into flat or nested grouped rows, draws each cell as a badge, mapped code, markup,
 * upload view or formatted text, and builds inline editors whose changes flow to
 * InlineValueChanged or MarkInlineTemplateDirty. Search, filter, sort and paging handlers change
 * private state such as _filters, _advancedFilters, _sortColumn and _pageIndex, then call
 * LoadAsync, and most of them then call SavePreferencesAsync. Create, edit and inline-save actions
 * check _operationBusy first, and inline saves commit the items held in _inlineDirtyItems through
 * ExecuteCrudAsync.
 */
using MIVEMEX.Core.Grid;
using MIVEMEX.Core.Localization;
using MIVEMEX.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Linq.Expressions;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Data grid with sync/async data loading, per-column filters, full-text search,
/// sorting, grouping, pagination, inline editing and persisted per-user view preferences.
/// </summary>
public partial class FSGrid<TItem> : FSComponentBase, IDisposable
{
    /// <summary>
    /// Falls back to an empty host when there is no navigation manager or its Uri is null, so the
    /// Redis host check and scope still get a string.
    /// </summary>
    private string RequestHost => AppNavigation is { Uri: { } uri } ? new Uri(uri).Host : string.Empty;
    /// <summary>
    /// Redis caching is used only when HabilitarRedis is set, Provider and AppConfiguration are
    /// both present, and FSGridRedisCache.IsHostAllowed accepts the current request host.
    /// </summary>
    private bool RedisEnabled => HabilitarRedis
        && Provider is not null
        && AppConfiguration is not null
        && FSGridRedisCache.IsHostAllowed(AppConfiguration, RequestHost);

    /// <summary>
    /// Builds a cache scope from host, grid id, preference key, item type, provider type and
    /// ChavesIsolamentoRedis, joined by "|", so a change in any part gives a separate scope. The
    /// host is lower-cased so two spellings of the same host share one scope.
    /// </summary>
    private string RedisScope => string.Join("|",
        $"host={RequestHost.ToLowerInvariant()}",
        $"grid={EffectiveId}", $"preference={PreferenceKey}",
        $"item={typeof(TItem).AssemblyQualifiedName}",
        $"provider={Provider?.GetType().AssemblyQualifiedName}",
        $"isolation={ChavesIsolamentoRedis}");

    /// <summary>
    /// When Redis is not enabled this returns a completed task, so callers can await it without
    /// checking first.
    /// </summary>
    private Task InvalidateRedisAsync() => RedisEnabled
        ? FSGridRedisCache.InvalidateAsync(AppConfiguration, RequestHost, RedisScope)
        : Task.CompletedTask;

    private IEnumerable<GridRow> Rows()
    {
        // A group column chosen interactively takes precedence over AgruparPor. Otherwise
        // AgruparPor is split on ';' or ',' and each name is matched to a column ignoring case,
        // and unknown names are dropped. For example, with AgruparPor "Cidade; Estado" and both
        // columns present, rows get two grouping levels.
        var configuredGroups = (!string.IsNullOrWhiteSpace(_groupColumn)
                ? new[] { _groupColumn! }
                : (AgruparPor ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(name => Colunas.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .Where(column => column is not null).Cast<FSGridColumn<TItem>>().ToArray();
        // With no usable group column the current page's items become plain data rows with no
        // headers.
        return configuredGroups.Length is 0
            ? _result.Items.Select(GridRow.Data)
            : GroupRows(_result.Items, configuredGroups, 0);
    }

    /// <summary>
    /// Recursively emits a header row per group at each level, followed by that group's nested
    /// rows. With two columns, a group "A" of 3 items gives a level-1 header with count 3, then its
    /// level-2 headers, and then the data rows.
    /// </summary>
    private IEnumerable<GridRow> GroupRows(IReadOnlyList<TItem> items, IReadOnlyList<FSGridColumn<TItem>> columns, int level)
    {
        // The recursion stops once every grouping column has been used, and the remaining items
        // are emitted as data rows.
        if (level >= columns.Count)
        {
            return items.Select(GridRow.Data);
        }

        var column = columns[level];
        // For option fields the header shows the option's display text instead of the raw group
        // key.
        return FSGridQueryProcessor.Group(items, column, Culture).SelectMany(group =>
            new[] { GridRow.Header($"{column.Title}: {(column.IsOptionField ? OptionText(column, group.Key) : group.Key)}", group.Items.Count, level + 1) }
                .Concat(GroupRows(group.Items, columns, level + 1)));
    }

    /// <summary>
    /// Branches are tried in order, so a column Template always wins over every built-in rendering.
    /// When modal is true, CheckList, Html and TextArea skip their special rendering and fall
    /// through to plain formatted text.
    /// </summary>
    private RenderFragment DisplayValue(FSGridColumn<TItem> column, TItem item, bool modal = false) => builder =>
    {
        if (column.Template is not null)
        {
            builder.AddContent(0, column.Template(item));
        }
        else if (column.Name.Equals("Modo", StringComparison.OrdinalIgnoreCase)
                                   && column.Value(item) is Enum modeValue)
        {
            // Columns named "Modo" (ignoring case) whose value is an enum are shown as a mode
            // badge and not as text.
            builder.OpenComponent<MIVEMEX.Core.Components.FSModeBadge>(0);
            builder.AddAttribute(1, nameof(MIVEMEX.Core.Components.FSModeBadge.Mode), modeValue);
            builder.CloseComponent();
        }
        else if (column.Name.Equals("Status", StringComparison.OrdinalIgnoreCase)
                 && column.Value(item) is Enum statusValue)
        {
            builder.OpenComponent<MIVEMEX.Core.Components.FSStatusBadge>(0);
            builder.AddAttribute(1, nameof(MIVEMEX.Core.Components.FSStatusBadge.Status), statusValue);
            builder.CloseComponent();
        }
        else if (column.CodigoValor is not null && column.Value(item) is int mappedIndex)
        {
            // An int value on a column with CodigoValor is translated through FSCodigoIndiceMap
            // instead of being formatted.
            builder.AddContent(0, FSCodigoIndiceMap.ObterValor(column.CodigoValor, mappedIndex));
        }
        else if (!modal && column.FieldType == FSGridFieldType.CheckList)
        {
            // CheckListBadgeKeys receives the formatted cell text, and each pair it yields becomes
            // its own badge followed by a space.
            foreach (var (code, badgeClass) in column.CheckListBadgeKeys(column.FormatValue(item, Culture)))
            {
                builder.OpenComponent<MIVEMEX.Core.Components.FSModeBadge>(0);
                builder.AddAttribute(1, nameof(MIVEMEX.Core.Components.FSModeBadge.Code), code);
                builder.AddAttribute(2, nameof(MIVEMEX.Core.Components.FSModeBadge.BadgeClass), badgeClass);
                builder.CloseComponent();
                builder.AddContent(0, " ");
            }
        }
        else if (column.FieldType == FSGridFieldType.Upload)
        {
            builder.OpenComponent<FSGridUpload<TItem>>(0);
            builder.AddAttribute(1, nameof(FSGridUpload<TItem>.Column), column);
            builder.AddAttribute(2, nameof(FSGridUpload<TItem>.Value), column.FormatValue(item, Culture));
            // DisplayOnly is set so the upload component only shows the stored value in a read
            // cell.
            builder.AddAttribute(3, nameof(FSGridUpload<TItem>.DisplayOnly), true);
            builder.CloseComponent();
        }
        else if (!modal && column.FieldType == FSGridFieldType.Html)
        {
            // Html fields are inserted as raw markup without encoding, and only outside the modal.
            builder.AddContent(0, (MarkupString)column.FormatValue(item, Culture));
        }
        else if (!modal && column.FieldType == FSGridFieldType.TextArea)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "fs-multiline");
            builder.AddContent(2, column.FormatValue(item, Culture));
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(0, column.FormatValue(item, Culture));
        }
    };

    private RenderFragment ActionButtons(TItem item) => builder =>
    {
        // The sequence counter is passed by ref to AddButton so the frame numbers keep rising
        // across the optional buttons and the RowActions content.
        var sequence = 0;
        builder.OpenElement(sequence++, "div");
        builder.AddAttribute(sequence++, "class", "btn-group btn-group-sm");
        // The delete button is added only when HabilitarExcluir is set, and RowActions, if
        // present, is appended after it inside the same button group.
        if (HabilitarExcluir)
            AddButton(builder, ref sequence, "btn btn-outline-danger", UI("Excluir"), () => { RequestDelete(item); return Task.CompletedTask; });
        if (RowActions is not null) builder.AddContent(sequence++, RowActions(item));
        builder.CloseElement();
    };

    /// <summary>
    /// A cell becomes editable only if open inline editing is on, the column is not a Label, not
    /// blocked or read-only, and there is either a setter or an editor template.
    /// </summary>
    private bool ShouldRenderInlineEditor(FSGridColumn<TItem> column) =>
        HabilitarEdicaoInlineAberta
        && column.FieldType != FSGridFieldType.Label
        && !column.BlockInlineEdit && !column.ReadOnly
        && (column.SetValue is not null || column.EditorTemplate is not null);

    private RenderFragment InlineEditor(FSGridColumn<TItem> column, TItem item) => builder =>
    {
        if (column.EditorTemplate is not null)
        {

            // A template editor binds its own controls, so the wrapper div catches bubbling input
            // and change events only to mark the item dirty.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "fs-grid-inline-template");
            builder.AddAttribute(2, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => MarkInlineTemplateDirty(column, item)));
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => MarkInlineTemplateDirty(column, item)));
            builder.AddContent(4, column.EditorTemplate(item));
            builder.CloseElement();
            return;
        }

        if (column.FieldType == FSGridFieldType.Tags)
        {
            builder.AddContent(0, TagEditor(column, item, true));
            return;
        }

        if (column.FieldType == FSGridFieldType.Html)
        {
            builder.AddContent(0, RichEditor(column, item, true));
            return;
        }

        var sequence = 0;
        var value = NativeEditorValue(column, item);
        // The element tag is decided before the specialised branches below, but it is used only by
        // the native editor built at the end.
        var tag = column.FieldType is FSGridFieldType.Select or FSGridFieldType.Radio or FSGridFieldType.CheckList
            or FSGridFieldType.ButtonGroup or FSGridFieldType.MultiSelect or FSGridFieldType.Tags
            ? "select" : column.FieldType is FSGridFieldType.TextArea or FSGridFieldType.Html ? "textarea" : "input";
        // These option-style types get the shared option editor and return before any native
        // element is opened.
        if (column.FieldType is FSGridFieldType.Radio or FSGridFieldType.CheckList or FSGridFieldType.ButtonGroup)
        {
            builder.AddContent(0, OptionEditor(column, item, true));
            return;
        }

        // The `is ... or ...` pattern binds only to FieldType, so this reads as multi-field
        // options and a Select or Radio type. The multi-option component reports a string, which
        // is wrapped in a ChangeEventArgs so it shares InlineValueChanged with native editors.
        if (column.HasMultiFieldOptions && column.FieldType is FSGridFieldType.Select or FSGridFieldType.Radio)
        {
            builder.OpenComponent<MIVEMEX.Core.Components.FSGridMultiOption<TItem>>(0);
            builder.AddAttribute(1, nameof(MIVEMEX.Core.Components.FSGridMultiOption<TItem>.Column), column);
            builder.AddAttribute(2, nameof(MIVEMEX.Core.Components.FSGridMultiOption<TItem>.Value), column.FormatValue(item, Culture));
            builder.AddAttribute(3, nameof(MIVEMEX.Core.Components.FSGridMultiOption<TItem>.ValueChanged),
                EventCallback.Factory.Create<string>(this, value => InlineValueChanged(column, item, new ChangeEventArgs { Value = value })));
            builder.CloseComponent();
            return;
        }

        if (column.FieldType == FSGridFieldType.Upload)
        {
            builder.AddContent(0, UploadEditor(column, item, true));
            return;
        }
        builder.OpenElement(sequence++, tag);
        builder.AddAttribute(sequence++, "class", tag == "select" ? "form-select form-select-sm fs-grid-inline-editor" : "form-control form-control-sm fs-grid-inline-editor");
        builder.AddAttribute(sequence++, "aria-label", column.Title);
        // Boolean-style inputs never get the required attribute, because an unchecked box would
        // then fail browser validation.
        var autoSaveOnChange = column.FieldType is FSGridFieldType.Checkbox or FSGridFieldType.Switch or FSGridFieldType.BooleanText;
        if (!autoSaveOnChange) builder.AddAttribute(sequence++, "required", column.Required);
        // A maxlength attribute is written only for a positive MaxLength, so zero means no limit.
        if (column.MaxLength > 0) builder.AddAttribute(sequence++, "maxlength", column.MaxLength);
        if (column.IsTextEditor)
        {
            // These data attributes carry the mask, upper-case flag and culture name to the
            // client-side text handling. The flag is written as the lowercase text "true" or
            // "false".
            builder.AddAttribute(sequence++, "data-fs-grid-text", "true");
            builder.AddAttribute(sequence++, "data-mask", column.ResolvedMask);
            builder.AddAttribute(sequence++, "data-uppercase", $"{column.TextoMaiusculo || column.UpperCase}".ToLowerInvariant());
            builder.AddAttribute(sequence++, "data-fs-grid-culture", TextCulture.Name);
        }
        builder.AddAttribute(sequence++, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => InlineValueChanged(column, item, args)));
        if (tag == "input")
        {
            // Maps field types to HTML input types, and any type not listed falls back to a text
            // input.
            var inputType = column.FieldType switch
            {
                FSGridFieldType.Integer or FSGridFieldType.Decimal or FSGridFieldType.Currency => "number",
                FSGridFieldType.Date => "date", FSGridFieldType.DateTime => "datetime-local",
                FSGridFieldType.Checkbox or FSGridFieldType.Switch or FSGridFieldType.BooleanText => "checkbox",
                FSGridFieldType.Color => "color", _ => "text"
            };
            builder.AddAttribute(sequence++, "type", inputType);
            // A step of 1 lets datetime-local inputs show and accept seconds.
            if (inputType == "datetime-local") builder.AddAttribute(sequence++, "step", "1");
            // A checkbox is checked only when the value is exactly boolean true, so null or any
            // non-bool value renders unchecked.
            if (inputType == "checkbox") builder.AddAttribute(sequence++, "checked",
                column.Value(item) is true);
            else builder.AddAttribute(sequence++, "value", column.FieldType is FSGridFieldType.Date or FSGridFieldType.DateTime
                ? FormatInlineDate(column.Value(item), column.FieldType == FSGridFieldType.DateTime) : value);
            // Integer fields step by 1, while Decimal and Currency use "any" so fractional values
            // pass browser validation.
            if (inputType == "number") builder.AddAttribute(sequence++, "step", column.FieldType == FSGridFieldType.Integer ? "1" : "any");
            if (column.FieldType == FSGridFieldType.Switch) builder.AddAttribute(sequence++, "role", "switch");
        }
        if (tag == "select")
        {
            // Multi-value selects mark options by splitting the stored value on ';' or ','. For
            // example, the value "a; B" selects options "A" and "b", because matching ignores
            // case.
            if (column.FieldType is FSGridFieldType.CheckList or FSGridFieldType.MultiSelect or FSGridFieldType.Tags)
                builder.AddAttribute(sequence++, "multiple", true);
            else builder.AddAttribute(sequence++, "value", value);
            foreach (var option in column.ResolvedOptions)
            {
                builder.OpenElement(sequence++, "option");
                builder.AddAttribute(sequence++, "value", option.Value);
                builder.AddAttribute(sequence++, "disabled", option.Disabled);
                builder.AddAttribute(sequence++, "selected", column.FieldType is FSGridFieldType.CheckList or FSGridFieldType.MultiSelect or FSGridFieldType.Tags
                    ? value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(option.Value, StringComparer.OrdinalIgnoreCase)
                    : value.Equals(option.Value, StringComparison.OrdinalIgnoreCase));
                builder.AddContent(sequence++, OptionText(column, option.Value));
                builder.CloseElement();
            }
        }
        else if(tag == "textarea")
        {
            // A textarea takes its value as child content instead of a value attribute.
            builder.AddContent(sequence++, value);
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Writes five frames per button and advances the caller's counter through the ref. The button
    /// stays disabled while an operation is in progress.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, ref int sequence, string css, string text, Func<Task> action)
    {
        builder.OpenElement(sequence++, "button");
        builder.AddAttribute(sequence++, "class", css);
        builder.AddAttribute(sequence++, "disabled", _operationBusy);
        builder.AddAttribute(sequence++, "onclick", EventCallback.Factory.Create(this, action));
        builder.AddContent(sequence++, text);
        builder.CloseElement();
    }

    /// <summary>
    /// A missing entry yields an empty string, and the advanced-filter lookup yields a blank
    /// filter, so callers never handle null.
    /// </summary>
    private string Filter(string name) => _filters.GetValueOrDefault(name) ?? string.Empty;
    private FSGridFilter AdvancedFilter(string name) => _advancedFilters.GetValueOrDefault(name) ?? new(null, false, null, null, null);
    private string FilterMenuSearch(string name) => _filterMenuSearch.GetValueOrDefault(name) ?? string.Empty;
    private IReadOnlyList<string> DistinctValues(FSGridColumn<TItem> column) => FacetValues(column, true);
    /// <summary>
    /// Explicit FilterOptions are used when non-empty; otherwise the values come from FacetValues.
    /// </summary>
    private IReadOnlyList<string> ToolbarOptions(FSGridColumn<TItem> column)
        => column.FilterOptions is { Count: > 0 } ? column.FilterOptions : FacetValues(column);

    private string OptionText(FSGridColumn<TItem> column, string value)
        => column.OptionText(value, Services.GetService<IFSLocalizer>());

    /// <summary>
    /// With translation on, the value is first mapped through ToolbarOptionResourceKeys to a
    /// resource key. The raw value is the fallback both for the key and when no localizer is
    /// registered.
    /// </summary>
    private string ToolbarOptionText(FSGridColumn<TItem> column, string value)
    {
        if (!column.TranslateToolbarOptions) return OptionText(column, value);
        var resourceKey = column.ToolbarOptionResourceKeys?.GetValueOrDefault(value) ?? value;
        return Services.GetService<IFSLocalizer>()?.Get(resourceKey, value) ?? value;
    }

    private bool IsDistinctSelected(string name, string value) => AdvancedFilter(name).SelectedValues?.Contains(value, StringComparer.CurrentCultureIgnoreCase) is true;
    /// <summary>
    /// A null value stands for the "no text filter" choice, which is active when the text is blank.
    /// Any other value matches only when the filter is exact and its text equals the value,
    /// ignoring case.
    /// </summary>
    private bool HasExactFilter(string name, string? value)
        => value is null ? string.IsNullOrWhiteSpace(AdvancedFilter(name).Text)
            : AdvancedFilter(name).Exact && string.Equals(AdvancedFilter(name).Text, value, StringComparison.CurrentCultureIgnoreCase);
    private int? FilterOptionCount(FSGridColumn<TItem> column, string value) => FacetCount(column, value);
    private string ToolbarFilterStyle(FSGridColumn<TItem> column, string value) => FSGridFilterAppearance.Style(column, value);

    private async Task SearchChangedAsync(ChangeEventArgs args)
    {
        _search = args.Value?.ToString();
        // Every filter change returns to the first page, because the old page index may lie beyond
        // the new, smaller result.
        _pageIndex = 0;
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task FilterChangedAsync(string name, ChangeEventArgs args)
    {
        _filters[name] = args.Value?.ToString() ?? string.Empty;
        _pageIndex = 0;
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task FilterTextChangedAsync(string name, ChangeEventArgs args)
    {
        // The `with` copy keeps the filter's other parts, such as the selected values and the date
        // range, while only the text changes.
        _advancedFilters[name] = AdvancedFilter(name) with { Text = args.Value?.ToString() };
        _pageIndex = 0;
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task ExactFilterChangedAsync(string name, ChangeEventArgs args)
    {
        _advancedFilters[name] = AdvancedFilter(name) with { Exact = args.Value is true };
        _pageIndex = 0;
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task ToggleDistinctFilterAsync(string name, string value, ChangeEventArgs args)
    {
        var filter = AdvancedFilter(name);
        // A case-insensitive set keeps a checked value from being stored twice in different
        // casing.
        var values = (filter.SelectedValues ?? []).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (args.Value is true) values.Add(value); else values.Remove(value);
        _advancedFilters[name] = filter with { SelectedValues = values.ToArray() };
        _pageIndex = 0;
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task DateFilterChangedAsync(string name, bool start, ChangeEventArgs args)
    {
        var filter = AdvancedFilter(name);
        // The column is looked up by exact, case-sensitive name, and its filter kind defaults to
        // Date. The third argument is true only for the end bound.
        var value = FSGridDateFilter.Parse($"{args.Value}", Colunas.FirstOrDefault(column => column.Name == name)?.FilterKind ?? FSGridFilterKind.Date, !start);
        _advancedFilters[name] = start ? filter with { Start = value } : filter with { End = value };
        _pageIndex = 0;
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task SetToolbarFilterAsync(string name, string value)
    {
        var filter = AdvancedFilter(name);
        // Choosing a toolbar value replaces any checked distinct values with a single text filter.
        // A blank value also turns exact matching off, which clears the toolbar filter.
        _advancedFilters[name] = filter with
        {
            Text = value,
            Exact = !string.IsNullOrWhiteSpace(value),
            SelectedValues = null
        };
        _pageIndex = 0;
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task GroupChangedAsync(ChangeEventArgs args)
    {
        // A grouping change reloads the data but neither resets the page nor saves preferences.
        _groupColumn = args.Value?.ToString();
        await LoadAsync();
    }

    private async Task SortAsync(string name)
    {
        // Clicking a new column starts ascending. Clicking the same column cycles Ascending, then
        // Descending, then None. At None the sort column is cleared, so three clicks return the
        // grid to unsorted.
        if (_sortColumn != name)
        {
            _sortColumn = name;
            _sortDirection = FSGridSortDirection.Ascending;
        }
        else
        {
            _sortDirection = _sortDirection switch
            {
                FSGridSortDirection.Ascending => FSGridSortDirection.Descending,
                FSGridSortDirection.Descending => FSGridSortDirection.None,
                _ => FSGridSortDirection.Ascending
            };
        }

        if (_sortDirection == FSGridSortDirection.None) _sortColumn = null;
        await LoadAsync();
        await SavePreferencesAsync();
    }

    /// <summary>
    /// Because None clears the sort column, the down arrow shows only for a descending sort.
    /// </summary>
    private string SortIndicator(string name) => _sortColumn == name
        ? _sortDirection == FSGridSortDirection.Ascending ? "↑" : "↓"
        : string.Empty;

    private async Task PreviousPageAsync()
    {
        _pageIndex = Math.Max(0, _pageIndex - 1);
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task NextPageAsync()
    {
        // Stays on the last page instead of moving past it.
        _pageIndex = Math.Min(TotalPages - 1, _pageIndex + 1);
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        // Clamps to the valid range, so with 5 pages a request for page 9 lands on index 4.
        _pageIndex = Math.Clamp(page, 0, TotalPages - 1);
        await LoadAsync();
        await SavePreferencesAsync();
    }

    private async Task PageSizeChangedAsync(ChangeEventArgs args)
    {
        // Values that are not numbers or are not positive are ignored. Here preferences are saved
        // before the reload.
        if (int.TryParse(args.Value?.ToString(), out var pageSize) && pageSize > 0)
        {
            ItensPorPagina = pageSize;
            _pageIndex = 0;
            await SavePreferencesAsync();
            await LoadAsync();
        }
    }

    private Task LoadMoreAsync() => AppendIncrementalAsync();

    private async Task NewAsync()
    {
        // New, edit and save actions are ignored while another operation is running.
        if (_operationBusy) return;
        await CaptureGridFocusAsync();
        _lastOperationResult = null;
        // The in-grid editor opens only when there is both an editor and an ItemFactory to build
        // the new item. Otherwise the parent receives a "new" operation.
        if ((EditorTemplate is not null || HasBuiltInEditor) && ItemFactory is not null)
        {
            _editingItem = ItemFactory(); _editingNew = _editorOpen = true; InitializeEditorValidation();
        }
        else await OnOperation.InvokeAsync(new FSGridOperation<TItem>("new")); }

    private async Task EditAsync(TItem item)
    {
        if (_operationBusy) return;
        await CaptureGridFocusAsync();
        _lastOperationResult = null;
        // Editing works on the existing item instance. Without an editor, the parent receives an
        // "edit" operation carrying the item.
        if (EditorTemplate is not null || HasBuiltInEditor)
        {
            _editingItem = item; _editingNew = false; _editorOpen = true; InitializeEditorValidation();
        }
        else await OnOperation.InvokeAsync(new FSGridOperation<TItem>("edit", item));
    }

    private async Task EditSelectedAsync()
    {
        if (_operationBusy) return;
        // Exactly one selected row is required; with none or several, only the selection warning
        // is set.
        if (_selectedItems.Count != 1) { _selectionWarning = true; return; }
        if (_selectedItems.Count == 1) await EditAsync(_selectedItems.Values.Single());
    }

    private async Task SaveInlineAsync()
    {
        // Saving is also blocked while any upload is still in progress.
        if (_operationBusy || _uploadsInProgress.Count > 0) return;
        _operationBusy = true;
        BeginOperation(_inlineDirtyItems.Count);
        try
        {
            // Client-side validation of the grid's editors runs first, and then every dirty item
            // is checked against each inline-editable column. Returning here still runs the
            // finally block, which clears the busy flag.
            var valid = await JS.InvokeAsync<bool>("MIVEMEX_Core.gridValidateEditor", EffectiveId);
            if (!valid || _inlineDirtyItems.Values.Any(item => Colunas.Where(ShouldRenderInlineEditor).Any(column => !FSGridValidation.IsValid(column, item)))) return;
            var committed = false;
            // Items are committed one at a time, and the loop stops at the first failure. Items
            // already saved leave the dirty set, while the failed item and the rest stay pending
            // for another try.
            foreach (var pending in _inlineDirtyItems.ToArray())
            {
                var result = await ExecuteCrudAsync(new FSGridOperation<TItem>("update-inline", pending.Value, pending.Key));
                if (!result.Success) break;
                _inlineDirtyItems.Remove(pending.Key);
                committed = true;
            }
            // Data is refreshed only if at least one item was saved.
            if (committed) await RefreshCommittedAsync();
        }
        finally
        {
            _operationBusy = false;
            PublishOperationFeedback();}
    }
}
