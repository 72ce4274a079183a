/*
 * Renders the whole grid as one render tree. The root card is skipped when Hidden and holds, in
 * order: an optional presentation-preset bar, a toolbar with action, export, filter, column, card
 * and grouping controls, toolbar option filters and search, column filters, and status lines.
 * After those come one of a deferred, loading, error or data view, then incremental-load progress
 * or pagination. The data view emits a table and, when card mode is enabled, a card list, both
 * built from the same Rows() entries. Editor, delete-confirmation and selection-warning dialogs
 * follow the root and depend only on their own flags.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using MIVEMEX.Core.Grid;

namespace MIVEMEX.Core.Components;

public partial class FSGrid<TItem> : FSComponentBase, IDisposable
{
    /// <summary>
    /// The first integer of each builder call is a sequence number tied to that position in this
    /// method. The diff pairs frames between renders by these numbers, so they are literals and
    /// stay the same on every render. Each OpenElement or OpenComponent needs its matching Close
    /// call in the same branch, or later siblings end up nested in the wrong element. Loops reuse
    /// one set of numbers on every pass, which is why item rows also call SetKey.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Hidden removes only the root card and everything inside it. The editor, delete and
        // selection-warning dialogs further down sit outside this check, so they still appear when
        // their flags are set while the grid itself is hidden.
        if (!Hidden)
            {
                __builder.OpenElement(0, "div");
                // The same EffectiveId value is written to data-fs-grid-owner on the editor
                // dialog, so the root and that dialog can be matched to each other by attribute.
                __builder.AddAttribute(1, "id", EffectiveId);
                // PresentationPresetCss is appended after the fixed classes. A null or empty
                // preset leaves only a trailing space, which does not add a class.
                __builder.AddAttribute(2, "class", "card pb-2 fs-grid fs-grid-root " + PresentationPresetCss);
                // tabindex -1 lets script or focus calls move focus onto the root without putting
                // it in the keyboard tab order.
                __builder.AddAttribute(3, "tabindex", "-1");
                __builder.AddAttribute(4, "aria-label", GridLabel);
                // bool.ToString gives "True"/"False", so it is lowercased to the "true"/"false"
                // tokens ARIA expects. The grid counts as busy during a load, during an
                // incremental batch, or while enabled preferences are still loading. Example:
                // HabilitarPreferencias true, _preferencesLoaded false, no load running gives
                // "true"; once preferences load and nothing else runs it gives "false".
                __builder.AddAttribute(5, "aria-busy", (_loading || _incrementalBusy || (HabilitarPreferencias && !_preferencesLoaded)).ToString().ToLowerInvariant());
                // Carries the preference half of aria-busy, reversed: "true" when preferences are
                // disabled or already loaded. With HabilitarPreferencias false the attribute reads
                // "true" from the very first render.
                __builder.AddAttribute(6, "data-fs-preference-ready", (!HabilitarPreferencias || _preferencesLoaded).ToString().ToLowerInvariant());
                // A null attribute value is left out of the DOM, so the preference key is only
                // present when preferences are enabled.
                __builder.AddAttribute(7, "data-fs-preference-key", HabilitarPreferencias ? ResolvedPreferenceKey : null);
                __builder.AddAttribute(8, "style", GroupingStyle);
                // Caller-supplied attributes are applied after id, class, style and the aria
                // attributes. With attribute splatting the later value wins, so a class, id or
                // style passed by the caller replaces the computed one instead of merging with it.
                __builder.AddMultipleAttributes(9,
                    global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(AdditionalAttributes));
                // The same valueless attribute is repeated on every element and inline markup
                // string in this method. Style rules scoped to it match only elements that carry
                // it, so any element added here needs it as well.
                __builder.AddAttribute(10, "b-l76ax3rrkr");
                // Both the editor dialog and the delete dialog render OperationNotice themselves.
                // Suppressing it here while either is open keeps the notice from showing twice.
                // The selection warning dialog does not render it, so the notice stays at the root
                // in that case.
                if (!_editorOpen && !_selectedDeletePending)
                {
                    __builder.AddContent(11, OperationNotice);
                }
                // The preset bar sits before the fieldset opened below, so the fieldset's
                // preference lock does not reach it. That is why its select and button repeat the
                // preference-loading test in their own disabled conditions.
                if (MostrarSeletorPresetApresentacao)
                {
                    __builder.OpenElement(12, "label");
                    __builder.AddAttribute(13, "class", "m-2");
                    __builder.AddAttribute(14, "b-l76ax3rrkr");
                    __builder.AddContent(15, UI("Apresentacao"));
                    __builder.AddContent(16, " ");
                    __builder.OpenElement(17, "select");
                    __builder.AddAttribute(18, "class", "form-select form-select-sm");
                    // For a bool, Blazor writes the disabled attribute when the value is true and
                    // drops it when false. The select is locked while any operation runs or while
                    // enabled preferences have not loaded yet.
                    __builder.AddAttribute(19, "disabled", _operationBusy || (HabilitarPreferencias && !_preferencesLoaded));
                    // The value is one-way. The select shows EffectivePresentationPreset, and a
                    // user's choice reaches state only through the onchange handler, which then
                    // drives the next render.
                    __builder.AddAttribute(20, "value", EffectivePresentationPreset);
                    // ChangePresentationPresetAsync receives the raw ChangeEventArgs, whose Value
                    // is the chosen option's value string.
                    __builder.AddAttribute(21, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ChangePresentationPresetAsync));
                    __builder.AddAttribute(22, "b-l76ax3rrkr");
                    __builder.OpenElement(23, "option");
                    // The three option values "personalizado", "consulta" and "edicao" are the
                    // only strings this select can send to ChangePresentationPresetAsync. Adding a
                    // preset means adding an option here as well as wherever the value is read.
                    __builder.AddAttribute(24, "value", "personalizado");
                    __builder.AddAttribute(25, "b-l76ax3rrkr");
                    __builder.AddContent(26, UI("Personalizado"));
                    __builder.CloseElement();
                    __builder.OpenElement(27, "option");
                    __builder.AddAttribute(28, "value", "consulta");
                    __builder.AddAttribute(29, "b-l76ax3rrkr");
                    __builder.AddContent(30, UI("Consulta"));
                    __builder.CloseElement();
                    __builder.OpenElement(31, "option");
                    __builder.AddAttribute(32, "value", "edicao");
                    __builder.AddAttribute(33, "b-l76ax3rrkr");
                    __builder.AddContent(34, UI("Edicao"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(35, "\n            ");
                    __builder.OpenElement(36, "button");
                    __builder.AddAttribute(37, "type", "button");
                    __builder.AddAttribute(38, "class", "btn btn-outline-secondary btn-sm m-2");
                    // Uses the same lock as the select, so restoring cannot start while an
                    // operation is running or preferences are still loading.
                    __builder.AddAttribute(39, "disabled", _operationBusy || (HabilitarPreferencias && !_preferencesLoaded));
                    __builder.AddAttribute(40, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RestaurarPresetApresentacaoAsync));
                    __builder.AddAttribute(41, "b-l76ax3rrkr");
                    __builder.AddContent(42, UI("Restaurar preset"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(43, "\n            ");
                    __builder.OpenElement(44, "span");
                    __builder.AddAttribute(45, "role", "status");
                    __builder.AddAttribute(46, "class", "m-2");
                    __builder.AddAttribute(47, "b-l76ax3rrkr");
                    // role status makes assistive technology announce changes to
                    // _presentationStatus without moving focus.
                    __builder.AddContent(48, _presentationStatus);
                    __builder.CloseElement();
                }
                // A disabled fieldset disables every form control inside it, including buttons. It
                // wraps the toolbar, filters, table, cards and pagination, so all of them are
                // locked until enabled preferences have loaded. With preferences off the condition
                // is false and nothing is locked.
                __builder.OpenElement(49, "fieldset");
                __builder.AddAttribute(50, "class", "fs-grid-wide-surface");
                __builder.AddAttribute(51, "aria-label", GridLabel);
                __builder.AddAttribute(52, "disabled", HabilitarPreferencias && !_preferencesLoaded);
                __builder.AddAttribute(53, "b-l76ax3rrkr");
                __builder.OpenElement(54, "div");
                // BlocosExternosCssClass is applied to the toolbar, the column-filter row and the
                // pagination bar, so one setting styles all three outer blocks together.
                __builder.AddAttribute(55, "class", "fs-grid-toolbar " + BlocosExternosCssClass);
                __builder.AddAttribute(56, "b-l76ax3rrkr");
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "d-flex flex-wrap justify-content-between align-items-center gap-2 fs-grid-toolbar-head");
                __builder.AddAttribute(59, "b-l76ax3rrkr");
                // The title block is left out for null, empty or whitespace-only titles, so no
                // empty div takes space in the header.
                if (!string.IsNullOrWhiteSpace(ResolvedTitle))
                {
                    __builder.OpenElement(60, "div");
                    __builder.AddAttribute(61, "class", "fs-grid-toolbar-title fw-semibold");
                    __builder.AddAttribute(62, "b-l76ax3rrkr");
                    __builder.AddContent(63, ResolvedTitle);
                    __builder.CloseElement();
                }
                // ShouldRenderToolbar gates every built-in action control and, further down, the
                // search box. The toolbar option filters below it are not gated by it.
                if (ShouldRenderToolbar)
                {
                    __builder.OpenElement(64, "div");
                    __builder.AddAttribute(65, "class", "d-flex flex-wrap justify-content-end gap-2 fs-grid-toolbar-actions");
                    __builder.AddAttribute(66, "b-l76ax3rrkr");
                    // The caller's Toolbar fragment comes before the built-in buttons. A null
                    // fragment adds nothing.
                    __builder.AddContent(67, Toolbar);
                    if (HabilitarNovo)
                    {
                        __builder.OpenElement(68, "button");
                        __builder.AddAttribute(69, "type", "button");
                        __builder.AddAttribute(70, "class", "btn btn-outline-secondary border-0 btn-sm");
                        // Disabled while _operationBusy is set, like the edit and delete buttons,
                        // so a second create cannot start during another operation.
                        __builder.AddAttribute(71, "disabled", _operationBusy);
                        __builder.AddAttribute(72, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, NewAsync));
                        __builder.AddAttribute(73, "b-l76ax3rrkr");
                        __builder.AddMarkupContent(74, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                        __builder.OpenElement(75, "span");
                        __builder.AddAttribute(76, "class", "fs-grid-btn-text");
                        __builder.AddAttribute(77, "b-l76ax3rrkr");
                        __builder.AddContent(78, UI("Novo"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    if (HabilitarEdicaoInlineAberta)
                    {
                        __builder.OpenElement(79, "button");
                        __builder.AddAttribute(80, "type", "button");
                        __builder.AddAttribute(81, "class", "btn btn-outline-secondary border-0 btn-sm");
                        // Saving inline edits needs at least one dirty item, no upload in progress
                        // and no running operation. Example: 2 dirty items with 1 upload still
                        // running gives a disabled button; after the upload ends it enables.
                        __builder.AddAttribute(82, "disabled", _inlineDirtyItems.Count == 0 || _uploadsInProgress.Count > 0 || _operationBusy);
                        __builder.AddAttribute(83, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveInlineAsync));
                        __builder.AddAttribute(84, "b-l76ax3rrkr");
                        __builder.AddMarkupContent(85, "<i class=\"bi bi-check2 me-1\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                        __builder.OpenElement(86, "span");
                        __builder.AddAttribute(87, "class", "fs-grid-btn-text");
                        __builder.AddAttribute(88, "b-l76ax3rrkr");
                        __builder.AddContent(89, UI("Salvar"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    if (HabilitarEditarToolbar)
                    {
                        __builder.OpenElement(90, "button");
                        __builder.AddAttribute(91, "type", "button");
                        __builder.AddAttribute(92, "class", "btn btn-outline-secondary border-0 btn-sm");
                        __builder.AddAttribute(93, "disabled", _operationBusy);
                        // EditSelectedAsync works on the current selection rather than on a row.
                        __builder.AddAttribute(94, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EditSelectedAsync));
                        __builder.AddAttribute(95, "b-l76ax3rrkr");
                        __builder.AddMarkupContent(96, "<i class=\"bi bi-pencil-fill me-1\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                        __builder.OpenElement(97, "span");
                        __builder.AddAttribute(98, "class", "fs-grid-btn-text");
                        __builder.AddAttribute(99, "b-l76ax3rrkr");
                        __builder.AddContent(100, UI("Editar"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    if (HabilitarExcluirToolbar)
                    {
                        __builder.OpenElement(101, "button");
                        __builder.AddAttribute(102, "type", "button");
                        __builder.AddAttribute(103, "class", "btn btn-outline-danger border-0 btn-sm");
                        __builder.AddAttribute(104, "disabled", _operationBusy);
                        // RequestSelectedDelete starts the delete flow. The confirmation dialog
                        // near the end of this method is shown while _selectedDeletePending is
                        // true.
                        __builder.AddAttribute(105, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RequestSelectedDelete));
                        __builder.AddAttribute(106, "b-l76ax3rrkr");
                        __builder.AddMarkupContent(107, "<i class=\"bi bi-x-lg me-1\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                        __builder.OpenElement(108, "span");
                        __builder.AddAttribute(109, "class", "fs-grid-btn-text");
                        __builder.AddAttribute(110, "b-l76ax3rrkr");
                        __builder.AddContent(111, UI("Excluir"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // Batch actions appear only when the feature is enabled and at least one
                    // action exists. The badge before them shows how many items are currently
                    // selected.
                    if (HabilitarAcoesLote && AcoesLote.Count > 0)
                    {
                        __builder.OpenElement(112, "span");
                        __builder.AddAttribute(113, "class", "badge text-bg-light border");
                        __builder.AddAttribute(114, "b-l76ax3rrkr");
                        __builder.AddContent(115, _selectedItems.Count);
                        __builder.CloseElement();
                        // Each foreach pass has its own action variable, so every button's lambda
                        // calls ExecuteBatchActionAsync with its own action and not the last one
                        // in the list.
                        foreach (var action in AcoesLote)
                        {
                            __builder.OpenElement(116, "button");
                            __builder.AddAttribute(117, "type", "button");
                            // The action's own classes come first and " border-0" is always
                            // appended. A null CssClass leaves just "border-0".
                            __builder.AddAttribute(118, "class", (action.CssClass) + (" border-0"));
                            // Only the selection rule disables these buttons: an action marked
                            // RequiresSelection is off while nothing is selected. Actions without
                            // that flag stay enabled with an empty selection.
                            __builder.AddAttribute(119, "disabled", action.RequiresSelection && _selectedItems.Count == 0);
                            __builder.AddAttribute(120, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ExecuteBatchActionAsync(action)));
                            __builder.AddAttribute(121, "b-l76ax3rrkr");
                            __builder.AddMarkupContent(122, "<i class=\"bi bi-check2-square me-1\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                            __builder.OpenElement(123, "span");
                            __builder.AddAttribute(124, "class", "fs-grid-btn-text");
                            __builder.AddAttribute(125, "b-l76ax3rrkr");
                            __builder.AddContent(126, action.Title);
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                    if (HabilitarExportacao)
                    {
                        __builder.OpenElement(127, "div");
                        __builder.AddAttribute(128, "class", "dropdown");
                        __builder.AddAttribute(129, "b-l76ax3rrkr");
                        __builder.OpenElement(130, "button");
                        __builder.AddAttribute(131, "type", "button");
                        __builder.AddAttribute(132, "class", "btn btn-outline-secondary border-0 btn-sm dropdown-toggle");
                        // aria-expanded follows _exportMenuOpen, which ToggleExportMenu flips.
                        __builder.AddAttribute(133, "aria-expanded", _exportMenuOpen);
                        __builder.AddAttribute(134, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleExportMenu));
                        __builder.AddAttribute(135, "b-l76ax3rrkr");
                        __builder.AddMarkupContent(136, "<i class=\"bi bi-download me-1\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                        __builder.OpenElement(137, "span");
                        __builder.AddAttribute(138, "class", "fs-grid-btn-text");
                        __builder.AddAttribute(139, "b-l76ax3rrkr");
                        __builder.AddContent(140, UI("Exportar"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(141, "\n                            ");
                        __builder.OpenElement(142, "div");
                        // The menu opens by adding Bootstrap's "show" class based on
                        // _exportMenuOpen. The null branch adds nothing, so a closed menu has only
                        // the base classes.
                        __builder.AddAttribute(143, "class", "dropdown-menu dropdown-menu-end " + (_exportMenuOpen ? "show" : null));
                        __builder.AddAttribute(144, "b-l76ax3rrkr");
                        // Each format button is rendered only when ExportFormats contains its
                        // exact token. If none of the tokens is present, the toggle still renders
                        // and opens an empty menu.
                        if (ExportFormats.Contains("CSV"))
                        {
                            __builder.OpenElement(145, "button");
                            __builder.AddAttribute(146, "type", "button");
                            __builder.AddAttribute(147, "class", "dropdown-item");
                            // Export entries are locked by _exportBusy, not by _operationBusy, so
                            // exporting can run alongside other grid operations. It cannot run
                            // twice at once.
                            __builder.AddAttribute(148, "disabled", _exportBusy);
                            __builder.AddAttribute(149, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportCsvAsync));
                            __builder.AddAttribute(150, "b-l76ax3rrkr");
                            __builder.AddMarkupContent(151, "<i class=\"bi bi-filetype-csv me-2\" aria-hidden=\"true\" b-l76ax3rrkr></i>CSV");
                            __builder.CloseElement();
                        }
                        // Either "XLS" or "XLSX" produces one Excel entry, and both lead to
                        // ExportXlsxAsync, so listing both still shows a single button.
                        if (ExportFormats.Contains("XLS") || ExportFormats.Contains("XLSX"))
                        {
                            __builder.OpenElement(152, "button");
                            __builder.AddAttribute(153, "type", "button");
                            __builder.AddAttribute(154, "class", "dropdown-item");
                            __builder.AddAttribute(155, "disabled", _exportBusy);
                            __builder.AddAttribute(156, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportXlsxAsync));
                            __builder.AddAttribute(157, "b-l76ax3rrkr");
                            __builder.AddMarkupContent(158, "<i class=\"bi bi-file-earmark-excel me-2\" aria-hidden=\"true\" b-l76ax3rrkr></i>Excel");
                            __builder.CloseElement();
                        }
                        if (ExportFormats.Contains("PDF"))
                        {
                            __builder.OpenElement(159, "button");
                            __builder.AddAttribute(160, "type", "button");
                            __builder.AddAttribute(161, "class", "dropdown-item");
                            __builder.AddAttribute(162, "disabled", _exportBusy);
                            __builder.AddAttribute(163, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportPdfAsync));
                            __builder.AddAttribute(164, "b-l76ax3rrkr");
                            __builder.AddMarkupContent(165, "<i class=\"bi bi-filetype-pdf me-2\" aria-hidden=\"true\" b-l76ax3rrkr></i>PDF");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // This button only toggles whether the filter row is shown. The row below
                    // renders when ColumnFiltersEnabled and _filtersVisible are both true.
                    if (ColumnFiltersEnabled)
                    {
                        __builder.OpenElement(166, "button");
                        __builder.AddAttribute(167, "type", "button");
                        __builder.AddAttribute(168, "class", "btn btn-outline-secondary border-0 btn-sm fs-grid-toggle-filters");
                        // aria-pressed follows _filtersVisible, so the button reads as a toggle
                        // that is on while the filter row is shown.
                        __builder.AddAttribute(169, "aria-pressed", _filtersVisible);
                        __builder.AddAttribute(170, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleFilters));
                        __builder.AddAttribute(171, "b-l76ax3rrkr");
                        __builder.AddMarkupContent(172, "<i class=\"bi bi-funnel me-1\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                        __builder.OpenElement(173, "span");
                        __builder.AddAttribute(174, "class", "fs-grid-btn-text");
                        __builder.AddAttribute(175, "b-l76ax3rrkr");
                        __builder.AddContent(176, UI("Filtros"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    if (HabilitarSeletorColunas)
                    {
                        __builder.OpenElement(177, "div");
                        __builder.AddAttribute(178, "class", "dropdown");
                        __builder.AddAttribute(179, "b-l76ax3rrkr");
                        __builder.OpenElement(180, "button");
                        __builder.AddAttribute(181, "type", "button");
                        __builder.AddAttribute(182, "class", "btn btn-outline-secondary border-0 btn-sm dropdown-toggle");
                        __builder.AddAttribute(183, "aria-expanded", _columnMenuOpen);
                        __builder.AddAttribute(184, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleColumnMenu));
                        __builder.AddAttribute(185, "b-l76ax3rrkr");
                        __builder.AddMarkupContent(186, "<i class=\"bi bi-layout-three-columns me-1\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                        __builder.OpenElement(187, "span");
                        __builder.AddAttribute(188, "class", "fs-grid-btn-text");
                        __builder.AddAttribute(189, "b-l76ax3rrkr");
                        __builder.AddContent(190, UI("Colunas"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(191, "\n                            ");
                        __builder.OpenElement(192, "div");
                        // The column menu opens the same way as the export menu: the "show" class
                        // follows _columnMenuOpen.
                        __builder.AddAttribute(193, "class", "dropdown-menu dropdown-menu-end p-2 fs-grid-column-menu " + (_columnMenuOpen ? "show" : null));
                        __builder.AddAttribute(194, "b-l76ax3rrkr");
                        // Lists every column, not just visible ones, so hidden columns can be
                        // turned back on from here.
                        foreach (var column in Colunas)
                        {
                            __builder.OpenElement(195, "label");
                            __builder.AddAttribute(196, "class", "dropdown-item-text d-flex align-items-center gap-2");
                            __builder.AddAttribute(197, "b-l76ax3rrkr");
                            __builder.OpenElement(198, "input");
                            __builder.AddAttribute(199, "type", "checkbox");
                            __builder.AddAttribute(200, "class", "form-check-input mt-0");
                            // CanToggleColumn decides which checkboxes are locked.
                            __builder.AddAttribute(201, "disabled", !CanToggleColumn(column));
                            // A column counts as shown only when its own Visible flag is set and
                            // its name is not in _hiddenColumns. A column with Visible false
                            // therefore always appears unchecked, whatever _hiddenColumns holds.
                            __builder.AddAttribute(202, "checked", column.Visible && !_hiddenColumns.Contains(column.Name));
                            // The lambda captures this pass's column and passes its name together
                            // with the change args, so ToggleColumnAsync works by name rather than
                            // by position.
                            __builder.AddAttribute(203, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, async args => { await ToggleColumnAsync(column.Name, args); }));
                            __builder.AddAttribute(204, "b-l76ax3rrkr");
                            __builder.CloseElement();
                            __builder.OpenElement(205, "span");
                            __builder.AddAttribute(206, "b-l76ax3rrkr");
                            __builder.AddContent(207, column.Title);
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // Card mode does not swap views. Both the table and the card list stay
                    // rendered, and _cardMode only adds d-none to the table wrapper and a forced
                    // class to the card container.
                    if (HabilitarCardMobile)
                    {
                        __builder.OpenElement(1090, "button");
                        __builder.AddAttribute(1091, "type", "button");
                        __builder.AddAttribute(1092, "class", "btn btn-outline-secondary border-0 btn-sm fs-grid-toggle-cards");
                        // aria-pressed reflects _cardMode, which ToggleCardModeAsync flips.
                        __builder.AddAttribute(1093, "aria-pressed", _cardMode);
                        __builder.AddAttribute(1094, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCardModeAsync));
                        __builder.AddAttribute(1095, "b-l76ax3rrkr");
                        __builder.AddMarkupContent(1096, "<i class=\"bi bi-card-list me-1\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                        __builder.OpenElement(1097, "span");
                        __builder.AddAttribute(1098, "class", "fs-grid-btn-text");
                        __builder.AddAttribute(1099, "b-l76ax3rrkr");
                        __builder.AddContent(1100, UI("Cartões"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    if (HabilitarAgrupamento)
                    {
                        __builder.OpenElement(208, "select");
                        __builder.AddAttribute(209, "class", "form-select form-select-sm");
                        __builder.AddAttribute(210, "aria-label", UI("Agrupar por"));
                        // The select shows _groupColumn. GroupChangedAsync receives the chosen
                        // column name, or the first option's empty value to turn grouping off.
                        __builder.AddAttribute(211, "value", _groupColumn);
                        __builder.AddAttribute(212, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, GroupChangedAsync));
                        __builder.AddAttribute(213, "b-l76ax3rrkr");
                        __builder.OpenElement(214, "option");
                        // A value attribute with no text makes this option submit an empty value
                        // instead of its label, which marks the no-grouping choice.
                        __builder.AddAttribute(215, "value");
                        __builder.AddAttribute(216, "b-l76ax3rrkr");
                        __builder.AddContent(217, UI("Sem agrupamento"));
                        __builder.CloseElement();
                        // Only columns flagged Groupable become grouping choices. The option value
                        // is the column name and the visible text is its title.
                        foreach (var column in Colunas.Where(x => x.Groupable))
                        {
                            __builder.OpenElement(218, "option");
                            __builder.AddAttribute(219, "value", column.Name);
                            __builder.AddAttribute(220, "b-l76ax3rrkr");
                            __builder.AddContent(221, column.Title);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // Closes the toolbar head. The option filters and search below stay inside the
                // outer toolbar block.
                __builder.CloseElement();
                // Option filter pills are rendered for every column flagged ToolbarOptionFilter,
                // even when ShouldRenderToolbar is false.
                if (Colunas.Any(column => column.ToolbarOptionFilter))
                {
                    __builder.OpenElement(222, "div");
                    __builder.AddAttribute(223, "class", "mt-2 d-flex flex-wrap align-items-center gap-2 fs-grid-toolbar-option-filters");
                    __builder.AddAttribute(224, "b-l76ax3rrkr");
                    foreach (var column in Colunas.Where(column => column.ToolbarOptionFilter))
                    {
                        __builder.OpenElement(225, "div");
                        __builder.AddAttribute(226, "class", "d-flex flex-wrap align-items-center gap-1 fs-grid-toolbar-filter-group nav nav-pills");
                        // data-column on the group and data-column/data-value on each button
                        // expose which filter a pill stands for as plain attributes.
                        __builder.AddAttribute(227, "data-column", column.Name);
                        __builder.AddAttribute(228, "b-l76ax3rrkr");
                        __builder.OpenElement(229, "button");
                        __builder.AddAttribute(230, "type", "button");
                        __builder.AddAttribute(231, "aria-pressed", HasExactFilter(column.Name, null).ToString().ToLowerInvariant());
                        __builder.AddAttribute(232, "data-column", column.Name);
                        __builder.AddAttribute(233, "data-value", "");
                        __builder.AddAttribute(234, "class", "btn btn-sm nav-link fs-grid-toolbar-filter-btn fs-grid-toolbar-filter-all " + (HasExactFilter(column.Name, null) ? "active btn-primary" : null));
                        __builder.AddAttribute(235, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetToolbarFilterAsync(column.Name, null)));
                        __builder.AddAttribute(236, "b-l76ax3rrkr");
                        __builder.OpenElement(237, "span");
                        __builder.AddAttribute(238, "b-l76ax3rrkr");
                        __builder.AddContent(239, UI("Todos"));
                        __builder.CloseElement();
                        if (column.ToolbarOptionCount)
                        {
                            __builder.OpenElement(240, "span");
                            __builder.AddAttribute(241, "class", "badge rounded-pill bg-body-secondary text-body-emphasis border fs-grid-toolbar-filter-count ms-1");
                            __builder.AddAttribute(242, "b-l76ax3rrkr");
                            // FacetCount may return null, for example before counts are known. The
                            // null-conditional ToString then yields null and an em dash is shown
                            // instead of a number.
                            __builder.AddContent(243, FacetCount(column, null)?.ToString() ?? "—");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        // Each value from ToolbarOptions becomes its own pill, with the raw option
                        // as data-value and ToolbarOptionText as its label.
                        foreach (var option in ToolbarOptions(column))
                        {
                            __builder.OpenElement(244, "button");
                            __builder.AddAttribute(245, "type", "button");
                            __builder.AddAttribute(246, "aria-pressed", HasExactFilter(column.Name, option).ToString().ToLowerInvariant());
                            __builder.AddAttribute(247, "data-column", column.Name);
                            __builder.AddAttribute(248, "data-value", option);
                            __builder.AddAttribute(249, "class", "btn btn-sm nav-link fs-grid-toolbar-filter-btn " + (HasExactFilter(column.Name, option) ? "active" : null));
                            // ToolbarFilterStyle can give each option its own inline style. A null
                            // result leaves the attribute out.
                            __builder.AddAttribute(250, "style", ToolbarFilterStyle(column, option));
                            // option is a fresh variable on each foreach pass, and column comes
                            // from the outer loop, so every pill sends its own column/value pair.
                            __builder.AddAttribute(251, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetToolbarFilterAsync(column.Name, option)));
                            __builder.AddAttribute(252, "b-l76ax3rrkr");
                            __builder.AddContent(253, ToolbarOptionText(column, option));
                            if (column.ToolbarOptionCount)
                            {
                                __builder.OpenElement(254, "span");
                                __builder.AddAttribute(255, "class", "badge rounded-pill bg-body-secondary text-body-emphasis border fs-grid-toolbar-filter-count ms-1");
                                __builder.AddAttribute(256, "b-l76ax3rrkr");
                                __builder.AddContent(257, FilterOptionCount(column, option)?.ToString() ?? "—");
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // Search needs both the toolbar and HabilitarBuscaToolbar.
                if (ShouldRenderToolbar && HabilitarBuscaToolbar)
                {
                    __builder.OpenElement(258, "div");
                    __builder.AddAttribute(259, "class", "mt-2 fs-grid-toolbar-search");
                    __builder.AddAttribute(260, "b-l76ax3rrkr");
                    __builder.OpenElement(261, "div");
                    __builder.AddAttribute(262, "class", "input-group input-group-sm");
                    __builder.AddAttribute(263, "style", "width:100%;min-width:0;");
                    __builder.AddAttribute(264, "b-l76ax3rrkr");
                    __builder.AddMarkupContent(265, "<span class=\"input-group-text px-2\" b-l76ax3rrkr><i class=\"bi bi-search\" aria-hidden=\"true\" b-l76ax3rrkr></i></span>");
                    __builder.OpenElement(266, "input");
                    __builder.AddAttribute(267, "type", "search");
                    // data-fs-focus gives the search box a stable name. The pagination buttons
                    // carry "previous", "page-N" and "next" in the same attribute.
                    __builder.AddAttribute(268, "data-fs-focus", "search");
                    __builder.AddAttribute(269, "class", "form-control");
                    // The value is one-way from _search. oninput fires on every keystroke, so
                    // SearchChangedAsync runs once per character typed, with no delay added here.
                    __builder.AddAttribute(270, "value", _search);
                    __builder.AddAttribute(271, "placeholder", UI("Insira o texto para pesquisar..."));
                    __builder.AddAttribute(272, "aria-label", UI("Pesquisar"));
                    // Because oninput is used rather than onchange, state follows the box while
                    // typing instead of waiting for it to lose focus.
                    __builder.AddAttribute(273, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, SearchChangedAsync));
                    __builder.AddAttribute(274, "b-l76ax3rrkr");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // This panel repeats the column checkboxes of the column menu with the same
                // CanToggleColumn, checked and ToggleColumnAsync logic, so both views read and
                // change one shared state.
                if (HabilitarPreferencias)
                {
                    __builder.OpenElement(275, "details");
                    __builder.AddAttribute(276, "class", "mb-2");
                    __builder.AddAttribute(277, "b-l76ax3rrkr");
                    __builder.OpenElement(278, "summary");
                    __builder.AddAttribute(279, "b-l76ax3rrkr");
                    __builder.AddContent(280, UI("Colunas visíveis"));
                    __builder.CloseElement();
                    __builder.OpenElement(281, "div");
                    __builder.AddAttribute(282, "class", "d-flex flex-wrap gap-3 p-2");
                    __builder.AddAttribute(283, "b-l76ax3rrkr");
                    foreach (var column in Colunas)
                    {
                        __builder.OpenElement(284, "label");
                        __builder.AddAttribute(285, "b-l76ax3rrkr");
                        __builder.OpenElement(286, "input");
                        __builder.AddAttribute(287, "type", "checkbox");
                        __builder.AddAttribute(288, "disabled", !CanToggleColumn(column));
                        __builder.AddAttribute(289, "checked", column.Visible && !_hiddenColumns.Contains(column.Name));
                        __builder.AddAttribute(290, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, async args => { await ToggleColumnAsync(column.Name, args); }));
                        __builder.AddAttribute(291, "b-l76ax3rrkr");
                        __builder.CloseElement();
                        __builder.AddContent(292, " ");
                        __builder.AddContent(293, column.Title);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The filter row covers only visible columns flagged Filterable. Hidden columns
                // keep whatever filter state they have but show no input.
                if (ColumnFiltersEnabled && _filtersVisible)
                {
                    __builder.OpenElement(294, "div");
                    __builder.AddAttribute(295, "class", "row g-2 mb-2 fs-grid-column-filters " + BlocosExternosCssClass);
                    __builder.AddAttribute(296, "b-l76ax3rrkr");
                    foreach (var column in VisibleColumns.Where(x => x.Filterable))
                    {
                        __builder.OpenElement(297, "div");
                        __builder.AddAttribute(298, "class", "col fs-grid-filter-wrap");
                        __builder.AddAttribute(299, "data-column", column.Name);
                        __builder.AddAttribute(300, "b-l76ax3rrkr");
                        // Date and DateTime columns get a start/end pair of inputs instead of a
                        // text box. The native input type follows the kind: datetime-local for
                        // DateTime, date otherwise.
                        if (column.FilterKind is FSGridFilterKind.Date or FSGridFilterKind.DateTime)
                        {
                            __builder.OpenElement(301, "div");
                            __builder.AddAttribute(302, "class", "d-flex gap-1");
                            __builder.AddAttribute(303, "b-l76ax3rrkr");
                            __builder.OpenElement(304, "input");
                            __builder.AddAttribute(305, "type", column.FilterKind == FSGridFilterKind.DateTime ? "datetime-local" : "date");
                            __builder.AddAttribute(306, "class", "form-control form-control-sm fs-grid-date-range-filter");
                            // step "any" lets the native picker accept any time or date
                            // granularity rather than snapping to the default step.
                            __builder.AddAttribute(307, "step", "any");
                            // AdvancedFilter(column.Name) is read once per input, and
                            // FSGridDateFilter.Format turns its Start into the string format that
                            // matches the column's filter kind.
                            __builder.AddAttribute(308, "value", FSGridDateFilter.Format(AdvancedFilter(column.Name).Start, column.FilterKind));
                            __builder.AddAttribute(309, "aria-label", string.Format(TextCulture, UI("Data inicial de {0}"), column.Title));
                            // The bool argument tells DateFilterChangedAsync which bound changed:
                            // true for the start input here, false for the end input below.
                            __builder.AddAttribute(310, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, async args => { await DateFilterChangedAsync(column.Name, true, args); }));
                            __builder.AddAttribute(311, "b-l76ax3rrkr");
                            __builder.CloseElement();
                            __builder.OpenElement(312, "input");
                            __builder.AddAttribute(313, "type", column.FilterKind == FSGridFilterKind.DateTime ? "datetime-local" : "date");
                            __builder.AddAttribute(314, "class", "form-control form-control-sm fs-grid-date-range-filter");
                            __builder.AddAttribute(315, "step", "any");
                            __builder.AddAttribute(316, "value", FSGridDateFilter.Format(AdvancedFilter(column.Name).End, column.FilterKind));
                            __builder.AddAttribute(317, "aria-label", string.Format(TextCulture, UI("Data final de {0}"), column.Title));
                            __builder.AddAttribute(318, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, async args => { await DateFilterChangedAsync(column.Name, false, args); }));
                            __builder.AddAttribute(319, "b-l76ax3rrkr");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(320, "div");
                            __builder.AddAttribute(321, "class", "input-group input-group-sm");
                            __builder.AddAttribute(322, "b-l76ax3rrkr");
                            __builder.OpenElement(323, "input");
                            // The id and name share ColumnFilterInputId(column), so each column's
                            // text filter has a predictable element id.
                            __builder.AddAttribute(324, "id", ColumnFilterInputId(column));
                            __builder.AddAttribute(325, "name", ColumnFilterInputId(column));
                            __builder.AddAttribute(326, "type", "search");
                            __builder.AddAttribute(327, "class", "form-control fs-grid-column-filter");
                            __builder.AddAttribute(328, "aria-label", string.Format(TextCulture, UI("Filtrar {0}"), column.Title));
                            __builder.AddAttribute(329, "placeholder", column.Title);
                            __builder.AddAttribute(330, "value", AdvancedFilter(column.Name).Text);
                            // Like the toolbar search, the text filter updates on every keystroke
                            // through FilterTextChangedAsync.
                            __builder.AddAttribute(331, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, async args => { await FilterTextChangedAsync(column.Name, args); }));
                            __builder.AddAttribute(332, "b-l76ax3rrkr");
                            __builder.CloseElement();
                            __builder.OpenElement(333, "span");
                            __builder.AddAttribute(334, "class", "input-group-text");
                            __builder.AddAttribute(335, "b-l76ax3rrkr");
                            __builder.OpenElement(336, "label");
                            __builder.AddAttribute(337, "class", "d-flex align-items-center gap-1 mb-0");
                            __builder.AddAttribute(338, "b-l76ax3rrkr");
                            __builder.OpenElement(339, "input");
                            __builder.AddAttribute(340, "type", "checkbox");
                            __builder.AddAttribute(341, "class", "form-check-input mt-0");
                            // The "=" checkbox shows AdvancedFilter(column.Name).Exact. Its
                            // accessible name comes from the visually hidden text, while sighted
                            // users see only "=".
                            __builder.AddAttribute(342, "checked", AdvancedFilter(column.Name).Exact);
                            __builder.AddAttribute(343, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, async args => { await ExactFilterChangedAsync(column.Name, args); }));
                            __builder.AddAttribute(344, "b-l76ax3rrkr");
                            __builder.CloseElement();
                            __builder.OpenElement(345, "span");
                            __builder.AddAttribute(346, "class", "visually-hidden");
                            __builder.AddAttribute(347, "b-l76ax3rrkr");
                            __builder.AddContent(348, UI("Correspondência exata"));
                            __builder.CloseElement();
                            __builder.AddContent(349, "=");
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        // Every filterable column, date or text, also gets a "Valores" menu. The
                        // native details element opens and closes it, so the menu div is always
                        // marked "show" and position-static and becomes visible whenever the
                        // details is open.
                        __builder.OpenElement(350, "details");
                        __builder.AddAttribute(351, "class", "dropdown mt-1");
                        __builder.AddAttribute(352, "b-l76ax3rrkr");
                        __builder.OpenElement(353, "summary");
                        __builder.AddAttribute(354, "class", "btn btn-sm btn-link text-secondary fs-grid-filter-values");
                        __builder.AddAttribute(355, "b-l76ax3rrkr");
                        __builder.AddMarkupContent(356, "<i class=\"bi bi-funnel-fill\" aria-hidden=\"true\" b-l76ax3rrkr></i> ");
                        __builder.AddContent(357, UI("Valores"));
                        __builder.CloseElement();
                        __builder.OpenElement(358, "div");
                        __builder.AddAttribute(359, "class", "fs-grid-filter-menu dropdown-menu show shadow-sm p-2 position-static");
                        __builder.AddAttribute(360, "b-l76ax3rrkr");
                        __builder.OpenElement(361, "input");
                        __builder.AddAttribute(362, "type", "search");
                        __builder.AddAttribute(363, "class", "form-control form-control-sm mb-2 fs-grid-filter-menu-search");
                        __builder.AddAttribute(364, "placeholder", UI("Buscar valores"));
                        // FilterMenuSearch(column.Name) keeps a separate search text for each
                        // column's value list. FilterMenuSearchChangedAsync updates it on every
                        // keystroke.
                        __builder.AddAttribute(365, "value", FilterMenuSearch(column.Name));
                        __builder.AddAttribute(366, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, async args => { await FilterMenuSearchChangedAsync(column.Name, args); }));
                        __builder.AddAttribute(367, "b-l76ax3rrkr");
                        __builder.CloseElement();
                        // DistinctValues(column) supplies one checkbox per value.
                        // IsDistinctSelected marks the values already chosen for that column.
                        foreach (var value in DistinctValues(column))
                        {
                            __builder.OpenElement(368, "label");
                            __builder.AddAttribute(369, "class", "dropdown-item d-flex align-items-center gap-2");
                            __builder.AddAttribute(370, "b-l76ax3rrkr");
                            __builder.OpenElement(371, "input");
                            __builder.AddAttribute(372, "type", "checkbox");
                            __builder.AddAttribute(373, "class", "form-check-input mt-0 fs-grid-filter-tag-option");
                            __builder.AddAttribute(374, "checked", IsDistinctSelected(column.Name, value));
                            // column and value are both fresh variables on each pass, so every
                            // checkbox toggles its own value for its own column.
                            __builder.AddAttribute(375, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, async args => { await ToggleDistinctFilterAsync(column.Name, value, args); }));
                            __builder.AddAttribute(376, "b-l76ax3rrkr");
                            __builder.CloseElement();
                            __builder.AddContent(377, OptionText(column, value));
                            __builder.CloseElement();
                        }
                        // The per-column menu result in _facetMenus takes priority, and the
                        // general _facets entry is the fallback. GetValueOrDefault yields null
                        // when a dictionary has no entry for the column.
                        var facetMenu = _facetMenus.GetValueOrDefault(column.Name) ?? _facets.GetValueOrDefault(column.Name);
                        // Comparing to true treats a null facetMenu like false, so the "refine"
                        // hint appears only when a facet result exists and says there are more
                        // values than listed.
                        if (facetMenu?.HasMore == true)
                        {
                            __builder.OpenElement(378, "span");
                            __builder.AddAttribute(379, "class", "small fs-grid-facet-more");
                            __builder.AddAttribute(380, "b-l76ax3rrkr");
                            __builder.AddContent(381, GridDataText("refine"));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // Export failure is shown as an alert inside the grid rather than thrown, and it
                // stays up as long as _exportError is set.
                if (_exportError)
                {
                    __builder.OpenElement(382, "div");
                    __builder.AddAttribute(383, "class", "alert alert-danger fs-grid-export-error");
                    __builder.AddAttribute(384, "role", "alert");
                    __builder.AddAttribute(385, "b-l76ax3rrkr");
                    __builder.AddContent(386, GridDataText("export_error"));
                    __builder.CloseElement();
                }
                // While an export runs, a status line is shown in addition to the export entries
                // being disabled.
                if (_exportBusy)
                {
                    __builder.OpenElement(387, "div");
                    __builder.AddAttribute(388, "class", "fs-grid-export-loading px-3");
                    __builder.AddAttribute(389, "role", "status");
                    __builder.AddAttribute(390, "b-l76ax3rrkr");
                    __builder.AddContent(391, GridDataText("exporting"));
                    __builder.CloseElement();
                }
                // A single facet warning with one retry button covers all columns: any entry in
                // _facetErrors shows it, and RetryFacetsAsync is called for the whole set.
                if (_facetErrors.Count > 0)
                {
                    __builder.OpenElement(392, "div");
                    __builder.AddAttribute(393, "class", "fs-grid-facet-error text-warning px-3");
                    __builder.AddAttribute(394, "role", "status");
                    __builder.AddAttribute(395, "b-l76ax3rrkr");
                    __builder.AddContent(396, GridDataText("facet_error"));
                    __builder.AddContent(397, " ");
                    __builder.OpenElement(398, "button");
                    __builder.AddAttribute(399, "type", "button");
                    __builder.AddAttribute(400, "class", "btn btn-sm btn-link");
                    __builder.AddAttribute(401, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RetryFacetsAsync));
                    __builder.AddAttribute(402, "b-l76ax3rrkr");
                    __builder.AddContent(403, GridDataText("retry"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // A single loading line shows while any column's facets are still loading.
                if (_facetLoading.Count > 0)
                {
                    __builder.OpenElement(404, "div");
                    __builder.AddAttribute(405, "class", "fs-grid-facet-loading px-3");
                    __builder.AddAttribute(406, "role", "status");
                    __builder.AddAttribute(407, "b-l76ax3rrkr");
                    __builder.AddContent(408, GridDataText("loading"));
                    __builder.CloseElement();
                }
                // These four branches exclude each other in priority order: deferred, loading,
                // error, data. While a load runs, the previous table is replaced by the loading
                // text rather than kept on screen.
                if (InitializationDeferred)
                {
                    __builder.OpenElement(409, "div");
                    __builder.AddAttribute(410, "class", "p-3 fs-grid-deferred");
                    __builder.AddAttribute(411, "b-l76ax3rrkr");
                    __builder.OpenElement(412, "button");
                    __builder.AddAttribute(413, "type", "button");
                    __builder.AddAttribute(414, "class", "btn btn-outline-primary");
                    // InicializarAsync starts the first load. The same handler serves as the retry
                    // in the error branch below.
                    __builder.AddAttribute(415, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, InicializarAsync));
                    __builder.AddAttribute(416, "b-l76ax3rrkr");
                    __builder.AddContent(417, GridDataText("load"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (_loading)
                {
                    __builder.OpenElement(418, "div");
                    __builder.AddAttribute(419, "class", "text-secondary p-3");
                    __builder.AddAttribute(420, "role", "status");
                    __builder.AddAttribute(421, "b-l76ax3rrkr");
                    __builder.AddContent(422, UI("Carregando..."));
                    __builder.CloseElement();
                }
                else if (_error)
                {
                    __builder.OpenElement(423, "div");
                    __builder.AddAttribute(424, "class", "alert alert-danger");
                    __builder.AddAttribute(425, "role", "alert");
                    __builder.AddAttribute(426, "b-l76ax3rrkr");
                    __builder.AddContent(427, UI("Não foi possível carregar os dados."));
                    // The error view offers a retry only when initialization is deferred and
                    // nothing has ever loaded. In every other error case it shows the message
                    // alone.
                    if (AdiarInicializacao && !_loadedAny)
                    {
                        __builder.OpenElement(428, "button");
                        __builder.AddAttribute(429, "type", "button");
                        __builder.AddAttribute(430, "class", "btn btn-link");
                        __builder.AddAttribute(431, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, InicializarAsync));
                        __builder.AddAttribute(432, "b-l76ax3rrkr");
                        __builder.AddContent(433, GridDataText("retry"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(434, "div");
                    // Nulls from the conditionals drop out of the concatenation. Example:
                    // Responsivo true and _cardMode false gives "fs-grid-table-wrap
                    // table-responsive " with a trailing space. In card mode the table is hidden
                    // with d-none but stays in the DOM.
                    __builder.AddAttribute(435, "class", "fs-grid-table-wrap " + (Responsivo ? "table-responsive" : null) + " " + (_cardMode ? "d-none" : null));
                    __builder.AddAttribute(436, "b-l76ax3rrkr");
                    __builder.OpenElement(437, "table");
                    __builder.AddAttribute(438, "class", "fs-grid-table " + TableClass + " align-middle mb-0");
                    __builder.AddAttribute(439, "style", "width:100%;");
                    __builder.AddAttribute(440, "b-l76ax3rrkr");
                    // The visually hidden caption gives the table the same accessible name as the
                    // root.
                    __builder.OpenElement(441, "caption");
                    __builder.AddAttribute(442, "class", "visually-hidden");
                    __builder.AddAttribute(443, "b-l76ax3rrkr");
                    __builder.AddContent(444, GridLabel);
                    __builder.CloseElement();
                    // Header cells must come in the same order as body cells: detail, selection,
                    // data columns with the edit column placed among them, then actions. The body
                    // loop mirrors this sequence.
                    if (ExibirCabecalhoColunas)
                    {
                        __builder.OpenElement(445, "thead");
                        __builder.AddAttribute(446, "class", CabecalhoEscuro ? "table-dark" : "table-light");
                        __builder.AddAttribute(447, "b-l76ax3rrkr");
                        __builder.OpenElement(448, "tr");
                        __builder.AddAttribute(449, "b-l76ax3rrkr");
                        if (HabilitarDetailRow)
                        {
                            __builder.OpenElement(450, "th");
                            __builder.AddAttribute(451, "scope", "col");
                            __builder.AddAttribute(452, "id", HeaderId("$detail"));
                            // HeaderId turns each column name, or a "$"-prefixed name for the
                            // fixed columns, into the id that body cells reference through their
                            // headers attribute.
                            __builder.AddAttribute(453, "class", "fs-grid-detail-cell " + HeaderCssClass);
                            __builder.AddAttribute(454, "b-l76ax3rrkr");
                            __builder.OpenElement(455, "span");
                            __builder.AddAttribute(456, "class", "visually-hidden");
                            __builder.AddAttribute(457, "b-l76ax3rrkr");
                            __builder.AddContent(458, GridDataText("details"));
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        if (SelectionEnabled)
                        {
                            __builder.OpenElement(459, "th");
                            __builder.AddAttribute(460, "scope", "col");
                            __builder.AddAttribute(461, "id", HeaderId("$selection"));
                            __builder.AddAttribute(462, "class", "align-middle text-center fs-grid-selection-cell " + HeaderCssClass);
                            __builder.AddAttribute(463, "style", "width:44px;min-width:44px;max-width:44px;white-space:nowrap;");
                            __builder.AddAttribute(464, "b-l76ax3rrkr");
                            // The select-page checkbox appears only when mass selection is on and
                            // the grid is not in single-selection mode. Single mode gets an empty
                            // header cell.
                            if (HabilitarSelecaoMassa && !SingleSelectionMode)
                            {
                                __builder.OpenElement(465, "input");
                                __builder.AddAttribute(466, "type", "checkbox");
                                __builder.AddAttribute(467, "class", "form-check-input");
                                __builder.AddAttribute(468, "aria-label", GridDataText("select_page"));
                                __builder.AddAttribute(469, "checked", AllPageSelected);
                                __builder.AddAttribute(470, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, TogglePageAsync));
                                __builder.AddAttribute(471, "b-l76ax3rrkr");
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                        }
                        // The loop runs once more than there are columns, so the edit column can
                        // also sit after the last data column. Example: 3 columns and
                        // EditColumnIndex 3 gives three data headers, then at i=3 only the edit
                        // header. EditColumnIndex 0 puts it first. An index outside 0..Count
                        // renders no edit header.
                        for (var i = 0; i <= VisibleTableColumns.Count; i++)
                        {
                            if (HabilitarEditar && i == EditColumnIndex)
                            {
                                __builder.OpenElement(472, "th");
                                __builder.AddAttribute(473, "scope", "col");
                                __builder.AddAttribute(474, "id", HeaderId("$edit"));
                                __builder.AddAttribute(475, "class", "fs-grid-edit-cell " + HeaderCssClass);
                                __builder.AddAttribute(476, "style", "white-space:nowrap;width:44px;");
                                __builder.AddAttribute(477, "b-l76ax3rrkr");
                                __builder.OpenElement(478, "span");
                                __builder.AddAttribute(479, "class", "visually-hidden");
                                __builder.AddAttribute(480, "b-l76ax3rrkr");
                                __builder.AddContent(481, UI("Editar"));
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                            if (i < VisibleTableColumns.Count)
                            {
                                // A visual column can wrap several columns. Its Title is used for
                                // display, while ids, sorting, filtering and moving use the
                                // Primary column's name.
                                var visualColumn = VisibleTableColumns[i];
                                var column = visualColumn.Primary;
                                __builder.OpenElement(482, "th");
                                __builder.AddAttribute(483, "scope", "col");
                                __builder.AddAttribute(484, "id", HeaderId(column.Name));
                                // SortState(visualColumn) supplies the aria-sort value for this
                                // header. A null result leaves the attribute out.
                                __builder.AddAttribute(485, "aria-sort", SortState(visualColumn));
                                __builder.AddAttribute(486, "data-column", column.Name);
                                __builder.AddAttribute(487, "draggable", HabilitarMoverColunas ? "true" : null);
                                // The drag handlers are attached to every header, but only
                                // draggable and the dragover default suppression depend on
                                // HabilitarMoverColunas. ondragstart records the source column in
                                // _dragColumn.
                                __builder.AddAttribute(488, "ondragstart", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => _dragColumn = column.Name));
                                // HTML drag and drop fires drop only on targets whose dragover
                                // default was prevented. When moving is disabled nothing is
                                // prevented, so DropColumnAsync is never reached.
                                __builder.AddEventPreventDefaultAttribute(489, "ondragover", HabilitarMoverColunas);
                                // DropColumnAsync receives the target column's name. The source
                                // comes from _dragColumn, set at drag start.
                                __builder.AddAttribute(490, "ondrop", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => DropColumnAsync(column.Name)));
                                __builder.AddAttribute(491, "style", WidthStyle(column));
                                __builder.AddAttribute(492, "class", HeaderCssClass + " " + column.CssClass);
                                __builder.AddAttribute(493, "b-l76ax3rrkr");
                                __builder.OpenElement(494, "div");
                                __builder.AddAttribute(495, "class", "d-flex align-items-center justify-content-between gap-2");
                                __builder.AddAttribute(496, "b-l76ax3rrkr");
                                if (HabilitarOrdenacao && column.Sortable)
                                {
                                    __builder.OpenElement(497, "button");
                                    __builder.AddAttribute(498, "type", "button");
                                    // The sort button's id extends the header id with "_sort", so
                                    // it stays unique per column.
                                    __builder.AddAttribute(499, "id", HeaderId(column.Name) + "_sort");
                                    __builder.AddAttribute(500, "aria-label", GridDataText("sort") + ": " + visualColumn.Title);
                                    __builder.AddAttribute(501, "class", "btn btn-sm p-0 border-0 fw-bold text-body text-decoration-none");
                                    // Sorting is keyed by the Primary column's name, and
                                    // SortIndicator uses the same name to show the current
                                    // direction.
                                    __builder.AddAttribute(502, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SortAsync(column.Name)));
                                    __builder.AddAttribute(503, "b-l76ax3rrkr");
                                    __builder.AddContent(504, visualColumn.Title);
                                    __builder.AddContent(505, " ");
                                    __builder.AddContent(506, SortIndicator(column.Name));
                                    __builder.CloseElement();
                                }
                                else
                                {
                                    __builder.OpenElement(507, "span");
                                    __builder.AddAttribute(508, "b-l76ax3rrkr");
                                    __builder.AddContent(509, visualColumn.Title);
                                    __builder.CloseElement();
                                }
                                if (HabilitarMoverColunas)
                                {
                                    __builder.OpenElement(510, "span");
                                    __builder.AddAttribute(511, "class", "d-inline-flex fs-grid-column-move");
                                    __builder.AddAttribute(512, "b-l76ax3rrkr");
                                    __builder.OpenElement(513, "button");
                                    __builder.AddAttribute(514, "type", "button");
                                    __builder.AddAttribute(515, "class", "btn btn-sm p-0");
                                    // Move buttons use the loop index only at render time, to
                                    // disable left on the first column and right on the last. With
                                    // a single column both are disabled.
                                    __builder.AddAttribute(516, "disabled", i == 0);
                                    __builder.AddAttribute(517, "aria-label", LocalizedText("grid.move_left", "Mover para a esquerda") + ": " + column.Title);
                                    // The lambdas capture the block-local column, not the shared
                                    // loop index i. Capturing i would give every button the value
                                    // i holds after the loop ends.
                                    __builder.AddAttribute(518, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MoveColumnAsync(column.Name, -1)));
                                    __builder.AddAttribute(519, "b-l76ax3rrkr");
                                    __builder.AddMarkupContent(520, "<i class=\"bi bi-arrow-left\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                                    __builder.CloseElement();
                                    __builder.OpenElement(521, "button");
                                    __builder.AddAttribute(522, "type", "button");
                                    __builder.AddAttribute(523, "class", "btn btn-sm p-0");
                                    __builder.AddAttribute(524, "disabled", i == VisibleTableColumns.Count - 1);
                                    __builder.AddAttribute(525, "aria-label", LocalizedText("grid.move_right", "Mover para a direita") + ": " + column.Title);
                                    __builder.AddAttribute(526, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MoveColumnAsync(column.Name, 1)));
                                    __builder.AddAttribute(527, "b-l76ax3rrkr");
                                    __builder.AddMarkupContent(528, "<i class=\"bi bi-arrow-right\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                }
                                // The header funnel calls ToggleFilters like the toolbar button
                                // does, so it shows or hides the whole filter row rather than a
                                // per-column menu.
                                if (ColumnFiltersEnabled && column.Filterable)
                                {
                                    __builder.OpenElement(529, "button");
                                    __builder.AddAttribute(530, "type", "button");
                                    __builder.AddAttribute(531, "class", "btn btn-sm btn-link p-0 text-secondary fs-grid-filter-values");
                                    __builder.AddAttribute(532, "aria-label", string.Format(TextCulture, UI("Filtrar {0}"), column.Title));
                                    __builder.AddAttribute(533, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleFilters));
                                    __builder.AddAttribute(534, "b-l76ax3rrkr");
                                    __builder.AddMarkupContent(535, "<i class=\"bi bi-funnel-fill\" aria-hidden=\"true\" b-l76ax3rrkr></i>");
                                    __builder.CloseElement();
                                }
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                        }
                        if (HasActions)
                        {
                            __builder.OpenElement(536, "th");
                            __builder.AddAttribute(537, "scope", "col");
                            __builder.AddAttribute(538, "id", HeaderId("$actions"));
                            __builder.AddAttribute(539, "class", "align-middle fs-grid-actions-cell " + HeaderCssClass);
                            __builder.AddAttribute(540, "style", "width:120px;min-width:120px;white-space:nowrap;");
                            __builder.AddAttribute(541, "b-l76ax3rrkr");
                            // DefaultText chooses between TituloColunaAcoes and the given fallback
                            // text for the header.
                            __builder.AddContent(542, DefaultText(TituloColunaAcoes, "Ações"));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(543, "tbody");
                    __builder.AddAttribute(544, "b-l76ax3rrkr");
                    // An empty result gets one message row spanning ColumnSpan cells.
                    // MensagemVazia replaces the default text through DefaultText.
                    if (_result.Items.Count == 0)
                    {
                        __builder.OpenElement(545, "tr");
                        __builder.AddAttribute(546, "b-l76ax3rrkr");
                        __builder.OpenElement(547, "td");
                        __builder.AddAttribute(548, "colspan", ColumnSpan);
                        __builder.AddAttribute(549, "class", "text-center text-secondary p-4");
                        __builder.AddAttribute(550, "b-l76ax3rrkr");
                        __builder.AddContent(551, DefaultText(MensagemVazia, "Nenhum registro encontrado."));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // Rows() yields a flat sequence of group headers and items. Headers carry
                    // Group, Count and Level, and items carry Item.
                    foreach (var entry in Rows())
                    {
                        if (entry.IsHeader)
                        {
                            __builder.OpenElement(552, "tr");
                            // The level number goes into a class, for example
                            // fs-grid-group-level-2, so nested group headers can be styled by
                            // depth.
                            __builder.AddAttribute(553, "class", "fs-grid-group-row fs-grid-group-level-" + (entry.Level));
                            __builder.AddAttribute(554, "b-l76ax3rrkr");
                            __builder.OpenElement(555, "td");
                            __builder.AddAttribute(556, "colspan", ColumnSpan);
                            __builder.AddAttribute(557, "b-l76ax3rrkr");
                            __builder.OpenElement(558, "span");
                            __builder.AddAttribute(559, "class", "fs-grid-group-label");
                            __builder.AddAttribute(560, "b-l76ax3rrkr");
                            __builder.AddContent(561, entry.Group);
                            __builder.CloseElement();
                            __builder.AddContent(562, " (");
                            __builder.AddContent(563, entry.Count);
                            __builder.AddContent(564, ")");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        else
                        {
                            // Non-header entries are assumed to hold an item. The null-forgiving
                            // operator only silences the compiler check and does not test the
                            // value.
                            var item = entry.Item!;
                            // KeySelector's key is used for the selected-row check, the selection
                            // checkbox state, SetKey and the detail row's data-parent.
                            var key = KeySelector(item);
                            __builder.OpenElement(565, "tr");
                            __builder.AddAttribute(566, "aria-label", RecordLabel(item));
                            __builder.AddAttribute(567, "class", "fs-grid-selectable-row " + (_selectedKeys.Contains(key) ? "table-active" : null));
                            __builder.AddAttribute(568, "b-l76ax3rrkr");
                            // SetKey lets the diff match rows by record key instead of by
                            // position, so checkbox and editor state stay with the right record
                            // after sorting or paging. Two rows in the same render with the same
                            // key make the renderer throw.
                            __builder.SetKey(key);
                            if (HabilitarDetailRow)
                            {
                                __builder.OpenElement(569, "td");
                                __builder.AddAttribute(570, "headers", HeaderId("$detail"));
                                __builder.AddAttribute(571, "class", "fs-grid-detail-cell");
                                __builder.AddAttribute(572, "b-l76ax3rrkr");
                                // DetailButton gets a "table" context here and "cards" in the card
                                // list, so one helper serves both layouts.
                                __builder.AddContent(573, DetailButton(item, "table"));
                                __builder.CloseElement();
                            }
                            if (SelectionEnabled)
                            {
                                __builder.OpenElement(574, "td");
                                __builder.AddAttribute(575, "headers", HeaderId("$selection"));
                                __builder.AddAttribute(576, "class", "align-middle text-center fs-grid-selection-cell");
                                __builder.AddAttribute(577, "style", "width:44px;min-width:44px;max-width:44px;white-space:nowrap;");
                                __builder.AddAttribute(578, "b-l76ax3rrkr");
                                __builder.OpenElement(579, "input");
                                __builder.AddAttribute(580, "type", "checkbox");
                                __builder.AddAttribute(581, "class", "form-check-input");
                                __builder.AddAttribute(582, "aria-label", SelectionLabel(item));
                                __builder.AddAttribute(583, "checked", _selectedKeys.Contains(key));
                                // item is a fresh local on each pass, so each checkbox sends its
                                // own record to ToggleItemAsync along with the change args.
                                __builder.AddAttribute(584, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, args => ToggleItemAsync(item, args)));
                                __builder.AddAttribute(585, "b-l76ax3rrkr");
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                            // This loop has exactly the same shape as the header loop, so the edit
                            // cell and data cells land under their matching headers.
                            for (var i = 0; i <= VisibleTableColumns.Count; i++)
                            {
                                if (HabilitarEditar && i == EditColumnIndex)
                                {
                                    __builder.OpenElement(586, "td");
                                    __builder.AddAttribute(587, "headers", HeaderId("$edit"));
                                    __builder.AddAttribute(588, "class", "align-middle fs-grid-edit-cell fs-grid-actions-cell");
                                    __builder.AddAttribute(589, "style", "white-space:nowrap;");
                                    __builder.AddAttribute(590, "b-l76ax3rrkr");
                                    __builder.AddContent(591, EditButton(item));
                                    __builder.CloseElement();
                                }
                                if (i < VisibleTableColumns.Count)
                                {
                                    var visualColumn = VisibleTableColumns[i];
                                    var column = visualColumn.Primary;
                                    __builder.OpenElement(592, "td");
                                    __builder.AddAttribute(593, "headers", HeaderId(column.Name));
                                    __builder.AddAttribute(594, "class", column.CssClass);
                                    __builder.AddAttribute(595, "style", CellStyle(column, item));
                                    __builder.AddAttribute(596, "b-l76ax3rrkr");
                                    // ShouldRenderInlineEditor decides per column whether the cell
                                    // shows an InlineEditor or the read-only VisualDisplayValue.
                                    if (ShouldRenderInlineEditor(column))
                                    {
                                        __builder.AddContent(597, InlineEditor(column, item));
                                    }
                                    else
                                    {
                                        // The table uses VisualDisplayValue with the visual
                                        // column, so wrapped columns can render together. The card
                                        // list below uses DisplayValue with single columns.
                                        __builder.AddContent(598, VisualDisplayValue(visualColumn, item));
                                    }
                                    __builder.CloseElement();
                                }
                            }
                            // The actions cell appears only when HasActions is true, which matches
                            // the actions header.
                            if (HasActions)
                            {
                                __builder.OpenElement(599, "td");
                                __builder.AddAttribute(600, "headers", HeaderId("$actions"));
                                __builder.AddAttribute(601, "class", "align-middle fs-grid-actions-cell");
                                __builder.AddAttribute(602, "b-l76ax3rrkr");
                                __builder.AddContent(603, ActionButtons(item));
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                            // An expanded record gets an extra row right after its own, spanning
                            // ColumnSpan cells. data-parent carries the owning record's key.
                            if (DetailExpanded(item))
                            {
                                __builder.OpenElement(604, "tr");
                                __builder.AddAttribute(605, "class", "fs-grid-detail-row");
                                __builder.AddAttribute(606, "data-parent", key);
                                __builder.AddAttribute(607, "b-l76ax3rrkr");
                                __builder.OpenElement(608, "td");
                                __builder.AddAttribute(609, "colspan", ColumnSpan);
                                __builder.AddAttribute(610, "b-l76ax3rrkr");
                                __builder.AddContent(611, DetailContent(item, "table"));
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                        }
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The card list is built from a second enumeration of Rows(), so both views
                    // show the same groups and items. Rows() runs twice per render when cards are
                    // enabled.
                    if (HabilitarCardMobile)
                    {
                        __builder.OpenElement(612, "div");
                        // Adding fs-grid-cards-forced when _cardMode is set marks the card list as
                        // the active view while the table wrapper is hidden with d-none.
                        __builder.AddAttribute(613, "class", "fs-grid-card-view fs-grid-cards " + (_cardMode ? "fs-grid-cards-forced" : null));
                        __builder.AddAttribute(614, "b-l76ax3rrkr");
                        foreach (var entry in Rows())
                        {
                            if (entry.IsHeader)
                            {
                                __builder.OpenElement(615, "div");
                                __builder.AddAttribute(616, "class", "fs-grid-group-row fs-grid-group-level-" + (entry.Level));
                                __builder.AddAttribute(617, "b-l76ax3rrkr");
                                __builder.OpenElement(618, "strong");
                                __builder.AddAttribute(619, "class", "fs-grid-group-label");
                                __builder.AddAttribute(620, "b-l76ax3rrkr");
                                __builder.AddContent(621, entry.Group);
                                __builder.CloseElement();
                                __builder.AddContent(622, " (");
                                __builder.AddContent(623, entry.Count);
                                __builder.AddContent(624, ")");
                                __builder.CloseElement();
                            }
                            else
                            {
                                var item = entry.Item!;
                                var key = KeySelector(item);
                                __builder.OpenElement(625, "article");
                                __builder.AddAttribute(626, "aria-label", RecordLabel(item));
                                // A selected record's card gets "is-selected" from the same
                                // _selectedKeys lookup that gives table rows "table-active".
                                __builder.AddAttribute(627, "class", "fs-grid-card " + (_selectedKeys.Contains(key) ? "is-selected" : null));
                                __builder.AddAttribute(628, "b-l76ax3rrkr");
                                __builder.OpenElement(629, "div");
                                __builder.AddAttribute(630, "class", "fs-grid-card__head");
                                __builder.AddAttribute(631, "b-l76ax3rrkr");
                                if (SelectionEnabled)
                                {
                                    __builder.OpenElement(632, "input");
                                    __builder.AddAttribute(633, "type", "checkbox");
                                    __builder.AddAttribute(634, "class", "form-check-input fs-grid-card-selection");
                                    __builder.AddAttribute(635, "aria-label", SelectionLabel(item));
                                    __builder.AddAttribute(636, "checked", _selectedKeys.Contains(key));
                                    __builder.AddAttribute(637, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, args => ToggleItemAsync(item, args)));
                                    __builder.AddAttribute(638, "b-l76ax3rrkr");
                                    __builder.CloseElement();
                                }
                                __builder.OpenElement(639, "div");
                                // VisualGroup is compared through the null-conditional operator,
                                // so with no CardMainColumn the test is false and no group class
                                // is added.
                                __builder.AddAttribute(640, "class", "fs-grid-card__main " + (CardMainColumn?.VisualGroup > 0 ? "fs-grid-card__visual-group" : null));
                                __builder.AddAttribute(641, "b-l76ax3rrkr");
                                // The main label needs both a CardMainColumn and ShowCardLabel
                                // agreeing for this item. The value div below is always emitted,
                                // but stays empty without a main column.
                                if (CardMainColumn != null && ShowCardLabel(CardMainColumn, item))
                                {
                                    __builder.OpenElement(642, "div");
                                    __builder.AddAttribute(643, "class", "fs-grid-card__main-label");
                                    __builder.AddAttribute(644, "b-l76ax3rrkr");
                                    // A visual group's title, when set, replaces the column's own
                                    // title as the card label.
                                    __builder.AddContent(645, CardMainColumn.VisualGroupTitle ?? CardMainColumn.Title);
                                    __builder.CloseElement();
                                }
                                __builder.OpenElement(646, "div");
                                __builder.AddAttribute(647, "class", "fs-grid-card__main-value");
                                __builder.AddAttribute(648, "b-l76ax3rrkr");
                                if (CardMainColumn != null)
                                {
                                    __builder.AddContent(649, DisplayValue(CardMainColumn, item));
                                }
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.OpenElement(650, "div");
                                __builder.AddAttribute(651, "class", "fs-grid-card__actions");
                                __builder.AddAttribute(652, "b-l76ax3rrkr");
                                if (HabilitarDetailRow)
                                {
                                    __builder.AddContent(653, DetailButton(item, "cards"));
                                }
                                // Cards show the edit button in the head whenever HabilitarEditar
                                // is set, because there is no edit column to place it in.
                                if (HabilitarEditar)
                                {
                                    __builder.AddContent(654, EditButton(item));
                                }
                                // ActionButtons is added to every card without the HasActions test
                                // the table applies to its actions cell.
                                __builder.AddContent(655, ActionButtons(item));
                                __builder.CloseElement();
                                __builder.CloseElement();
                                __builder.AddMarkupContent(656, "\n                                ");
                                __builder.OpenElement(657, "dl");
                                __builder.AddAttribute(658, "class", "fs-grid-card__fields");
                                __builder.AddAttribute(659, "b-l76ax3rrkr");
                                // CardSecondaryColumns become dt/dd pairs. The dt is dropped when
                                // ShowCardLabel says no, leaving the value alone.
                                foreach (var column in CardSecondaryColumns)
                                {
                                    __builder.OpenElement(660, "div");
                                    __builder.AddAttribute(661, "class", "fs-grid-card__field " + (column.VisualGroup > 0 ? "fs-grid-card__visual-group" : null));
                                    __builder.AddAttribute(662, "b-l76ax3rrkr");
                                    if (ShowCardLabel(column, item))
                                    {
                                        __builder.OpenElement(663, "dt");
                                        __builder.AddAttribute(664, "b-l76ax3rrkr");
                                        __builder.AddContent(665, column.VisualGroupTitle ?? column.Title);
                                        __builder.CloseElement();
                                    }
                                    __builder.OpenElement(666, "dd");
                                    __builder.AddAttribute(667, "b-l76ax3rrkr");
                                    __builder.AddContent(668, DisplayValue(column, item));
                                    __builder.CloseElement();
                                    __builder.CloseElement();
                                }
                                __builder.CloseElement();
                                // In the card list, expanded detail content goes inside the card's
                                // article rather than into a separate row.
                                if (DetailExpanded(item))
                                {
                                    __builder.AddContent(669, DetailContent(item, "cards"));
                                }
                                __builder.CloseElement();
                            }
                        }
                        __builder.CloseElement();
                    }
                }
                // Incremental loading replaces pagination once anything has loaded. Before the
                // first load, the paging bar below can show instead if paging is enabled and
                // initialization is not deferred.
                if (IncrementalEnabled && _loadedAny)
                {
                    __builder.OpenElement(670, "div");
                    __builder.AddAttribute(671, "class", "fs-grid-incremental px-3 pt-2");
                    __builder.AddAttribute(672, "aria-live", "polite");
                    __builder.AddAttribute(673, "b-l76ax3rrkr");
                    __builder.OpenElement(674, "progress");
                    __builder.AddAttribute(675, "class", "w-100");
                    // Value is the loaded item count when loading is complete or the total is
                    // known. Otherwise it is null, so the attribute is dropped and the progress
                    // bar shows as indeterminate. Example: 150 of 400 loaded gives value 150; 150
                    // loaded with no total gives no value.
                    __builder.AddAttribute(676, "value", IncrementalComplete ? _result.Items.Count : _batch.Total.HasValue ? _result.Items.Count : (int?)null);
                    // Max is the known total, else the item count once complete, else 1. It is
                    // then raised to at least 1, since a progress max must be positive. Example:
                    // complete with 0 items and no total gives max 1 and value 0.
                    __builder.AddAttribute(677, "max", Math.Max(1, _batch.Total ?? (IncrementalComplete ? _result.Items.Count : 1)));
                    __builder.AddAttribute(678, "aria-label", GridDataText("progress"));
                    __builder.AddAttribute(679, "b-l76ax3rrkr");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(680, "\n                ");
                    __builder.OpenElement(681, "span");
                    __builder.AddAttribute(682, "class", "fs-grid-load-count");
                    __builder.AddAttribute(683, "b-l76ax3rrkr");
                    __builder.AddContent(684, _result.Items.Count);
                    __builder.AddContent(685, " ");
                    // The "/ total" suffix appears only when _batch.Total has a value, so an
                    // unknown total shows just the loaded count.
                    __builder.AddContent(686, _batch.Total is int total ? $"/ {total}" : "");
                    __builder.CloseElement();
                    // Exactly one trailing control is shown, in priority order: the complete
                    // notice, an error with retry, a pause/resume toggle in automatic mode, or a
                    // manual "more" button.
                    if (IncrementalComplete)
                    {
                        __builder.OpenElement(687, "span");
                        __builder.AddAttribute(688, "class", "fs-grid-load-complete");
                        __builder.AddAttribute(689, "role", "status");
                        __builder.AddAttribute(690, "b-l76ax3rrkr");
                        __builder.AddContent(691, GridDataText("complete"));
                        __builder.CloseElement();
                    }
                    else if (_incrementalError)
                    {
                        __builder.OpenElement(692, "span");
                        __builder.AddAttribute(693, "class", "fs-grid-load-error");
                        __builder.AddAttribute(694, "role", "status");
                        __builder.AddAttribute(695, "b-l76ax3rrkr");
                        __builder.AddContent(696, GridDataText("load_error"));
                        __builder.CloseElement();
                        __builder.OpenElement(697, "button");
                        __builder.AddAttribute(698, "type", "button");
                        __builder.AddAttribute(699, "class", "btn btn-sm btn-link");
                        // ResumeIncremental is the retry after a failed batch. Automatic mode uses
                        // ToggleIncrementalAsync to pause and resume instead.
                        __builder.AddAttribute(700, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResumeIncremental));
                        __builder.AddAttribute(701, "b-l76ax3rrkr");
                        __builder.AddContent(702, GridDataText("retry"));
                        __builder.CloseElement();
                    }
                    else if (CarregamentoIncrementalAutomatico)
                    {
                        __builder.OpenElement(703, "button");
                        __builder.AddAttribute(704, "type", "button");
                        __builder.AddAttribute(705, "class", "btn btn-sm btn-outline-secondary fs-grid-load-toggle");
                        __builder.AddAttribute(706, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleIncrementalAsync));
                        __builder.AddAttribute(707, "b-l76ax3rrkr");
                        // The toggle's text key follows _incrementalPaused: "resume" while paused,
                        // "pause" while running.
                        __builder.AddContent(708, GridDataText(_incrementalPaused ? "resume" : "pause"));
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(709, "button");
                        __builder.AddAttribute(710, "type", "button");
                        __builder.AddAttribute(711, "class", "btn btn-outline-secondary btn-sm fs-grid-load-more");
                        // The manual "more" button is locked while a batch is running, so batches
                        // cannot overlap.
                        __builder.AddAttribute(712, "disabled", _incrementalBusy);
                        __builder.AddAttribute(713, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LoadMoreAsync));
                        __builder.AddAttribute(714, "b-l76ax3rrkr");
                        __builder.AddContent(715, GridDataText("more"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else if (!InitializationDeferred && (HabilitarPaginacao || HabilitarSelecaoItensPorPagina))
                {
                    __builder.OpenElement(716, "div");
                    __builder.AddAttribute(717, "class", "d-flex flex-wrap justify-content-between align-items-center gap-2 pt-2 " + BlocosExternosCssClass);
                    __builder.AddAttribute(718, "b-l76ax3rrkr");

                    __builder.OpenElement(719, "div");
                    __builder.AddAttribute(720, "class", "d-flex flex-wrap align-items-center gap-2");
                    __builder.AddAttribute(721, "b-l76ax3rrkr");

                    __builder.OpenElement(722, "div");
                    __builder.AddAttribute(723, "class", "small text-secondary fs-grid-page-summary");
                    __builder.AddAttribute(724, "b-l76ax3rrkr");
                    // PageSummary is shown on the left in both cases, even when only the page-size
                    // picker is enabled.
                    __builder.AddContent(725, PageSummary);
                    __builder.CloseElement();
                    if (HabilitarPaginacao)
                    {
                        __builder.OpenElement(726, "nav");
                        __builder.AddAttribute(727, "aria-label", UI("Paginação da grade"));
                        __builder.AddAttribute(728, "b-l76ax3rrkr");

                        __builder.OpenElement(729, "ul");
                        __builder.AddAttribute(730, "class", "pagination pagination-sm mb-0 text-secondary");
                        __builder.AddAttribute(731, "b-l76ax3rrkr");

                        __builder.OpenElement(732, "li");
                        // _pageIndex is zero-based, so index 0 disables "previous" on both the
                        // list item and its button.
                        __builder.AddAttribute(733, "class", "page-item " + (_pageIndex == 0 ? "disabled" : null));
                        __builder.AddAttribute(734, "b-l76ax3rrkr");

                        __builder.OpenElement(735, "button");
                        __builder.AddAttribute(736, "type", "button");
                        __builder.AddAttribute(737, "data-fs-focus", "previous");
                        __builder.AddAttribute(738, "class", "page-link");
                        __builder.AddAttribute(739, "disabled", _pageIndex == 0);
                        __builder.AddAttribute(740, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPageAsync));
                        __builder.AddAttribute(741, "b-l76ax3rrkr");
                        __builder.AddContent(742, UI("Anterior"));
                        __builder.CloseElement();

                        __builder.CloseElement();

                        // PageNumbers holds zero-based indexes. The button shows page + 1, and the
                        // lambda captures this pass's page, so every button jumps to its own page.
                        foreach (var page in PageNumbers)
                        {
                            __builder.OpenElement(743, "li");
                            __builder.AddAttribute(744, "class", "page-item " + (page == _pageIndex ? "active" : null));
                            __builder.AddAttribute(745, "b-l76ax3rrkr");

                            __builder.OpenElement(746, "button");
                            __builder.AddAttribute(747, "type", "button");
                            // The focus name uses the zero-based index. Example: the third page's
                            // button carries "page-2" and displays "3".
                            __builder.AddAttribute(748, "data-fs-focus", "page-" + page);
                            __builder.AddAttribute(749, "class", "page-link");
                            // aria-current="page" marks only the current page. Every other button
                            // gets null and the attribute is dropped.
                            __builder.AddAttribute(750, "aria-current", page == _pageIndex ? "page" : null);
                            __builder.AddAttribute(751, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(page)));
                            __builder.AddAttribute(752, "b-l76ax3rrkr");
                            __builder.AddContent(753, page + 1);
                            __builder.CloseElement();

                            __builder.CloseElement();
                        }

                        __builder.OpenElement(754, "li");
                        // "Next" is disabled on the last index, TotalPages - 1. Example: 5 pages
                        // and index 4 disables it. With 0 pages the limit is -1, so index 0 is
                        // already disabled.
                        __builder.AddAttribute(755, "class", "page-item " + (_pageIndex >= TotalPages - 1 ? "disabled" : null));
                        __builder.AddAttribute(756, "b-l76ax3rrkr");

                        __builder.OpenElement(757, "button");
                        __builder.AddAttribute(758, "type", "button");
                        __builder.AddAttribute(759, "data-fs-focus", "next");
                        __builder.AddAttribute(760, "class", "page-link");
                        __builder.AddAttribute(761, "disabled", _pageIndex >= TotalPages - 1);
                        __builder.AddAttribute(762, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPageAsync));
                        __builder.AddAttribute(763, "b-l76ax3rrkr");
                        __builder.AddContent(764, UI("Próximo"));
                        __builder.CloseElement();

                        __builder.CloseElement();

                        __builder.CloseElement();
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();

                    if (HabilitarSelecaoItensPorPagina)
                    {
                        __builder.OpenElement(765, "label");
                        __builder.AddAttribute(766, "class", "d-flex align-items-center justify-content-end gap-2");
                        __builder.AddAttribute(767, "b-l76ax3rrkr");

                        __builder.OpenElement(768, "span");
                        __builder.AddAttribute(769, "class", "small text-secondary " + PaginacaoItensPorPaginaRotuloCssClass);
                        __builder.AddAttribute(770, "b-l76ax3rrkr");
                        __builder.AddContent(771, UI("Itens por página"));
                        __builder.CloseElement();

                        __builder.OpenElement(772, "span");
                        // The group classes join the base, PaginacaoItensPorPaginaGrupoCssClass
                        // and an optional themed class. Nulls drop out and leave only spaces.
                        __builder.AddAttribute(773, "class",
                            "d-inline-flex align-items-stretch fs-grid-page-size-group " +
                            PaginacaoItensPorPaginaGrupoCssClass + " " +
                            (HabilitarTemaSeletorItensPorPagina ? "fs-grid-page-size-themed" : null));
                        __builder.AddAttribute(774, "b-l76ax3rrkr");

                        __builder.OpenElement(775, "select");
                        __builder.AddAttribute(776, "class", "form-select form-select-sm fs-grid-page-size " + PaginacaoItensPorPaginaSelectCssClass);
                        __builder.AddAttribute(777, "style", "width:auto;");
                        // The select shows ItensPorPagina. Each option's value is a size from
                        // ValidPageSizes, and PageSizeChangedAsync receives the chosen value as a
                        // string through ChangeEventArgs.
                        __builder.AddAttribute(778, "value", ItensPorPagina);
                        __builder.AddAttribute(779, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PageSizeChangedAsync));
                        __builder.AddAttribute(780, "b-l76ax3rrkr");

                        // Only sizes from ValidPageSizes are offered. An ItensPorPagina that is
                        // not in the list has no matching option to show as selected.
                        foreach (var size in ValidPageSizes)
                        {
                            __builder.OpenElement(781, "option");
                            __builder.AddAttribute(782, "value", size);
                            __builder.AddAttribute(783, "b-l76ax3rrkr");
                            __builder.AddContent(784, size);
                            __builder.CloseElement();
                        }

                        __builder.CloseElement();

                        __builder.CloseElement();

                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                }

                // Closes the preference fieldset, then the root card. The dialogs below sit
                // outside both, so neither Hidden nor the preference lock applies to them.
                __builder.CloseElement();
                __builder.CloseElement();
            }
        // The editor dialog is shown by adding Bootstrap's d-block class to the modal markup. It
        // appears purely while _editorOpen is set, with no separate show or hide call.
        if (_editorOpen)
        {
            __builder.OpenElement(785, "div");
            __builder.AddAttribute(786, "class", "modal d-block");
            __builder.AddAttribute(787, "data-fs-grid-owner", EffectiveId);
            __builder.AddAttribute(788, "tabindex", "-1");
            __builder.AddAttribute(789, "role", "dialog");
            __builder.AddAttribute(790, "aria-modal", "true");
            __builder.AddAttribute(791, "b-l76ax3rrkr");
            __builder.OpenElement(792, "div");
            __builder.AddAttribute(793, "class", ModalDialogClass);
            __builder.AddAttribute(794, "b-l76ax3rrkr");
            __builder.OpenElement(795, "div");
            __builder.AddAttribute(796, "class", "modal-content");
            __builder.AddAttribute(797, "b-l76ax3rrkr");
            __builder.OpenElement(798, "div");
            __builder.AddAttribute(799, "class", "modal-header");
            __builder.AddAttribute(800, "b-l76ax3rrkr");
            __builder.OpenElement(801, "h2");
            __builder.AddAttribute(802, "class", "modal-title h5");
            __builder.AddAttribute(803, "b-l76ax3rrkr");
            // _editingNew chooses between the new-record and edit-record heading.
            __builder.AddContent(804, _editingNew ? UI("Novo registro") : UI("Editar registro"));
            __builder.CloseElement();
            __builder.OpenElement(805, "button");
            __builder.AddAttribute(806, "class", "btn-close");
            // Closing is blocked while a save runs or any upload is still in progress. The Cancel
            // and Save buttons in the footer use the same condition.
            __builder.AddAttribute(807, "disabled", _saving || _uploadsInProgress.Count > 0);
            __builder.AddAttribute(808, "aria-label", UI("Fechar"));
            __builder.AddAttribute(809, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            __builder.AddAttribute(810, "b-l76ax3rrkr");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(811, "div");
            __builder.AddAttribute(812, "class", "modal-body");
            __builder.AddAttribute(813, "id", EditorFormId);
            __builder.AddAttribute(814, "b-l76ax3rrkr");
            // Cascading _editorContext lets components inside the body, including EditorTemplate
            // content, FSGridMultiOption and the date editor, receive the EditContext as a
            // cascading parameter.
            __builder.OpenComponent<CascadingValue<EditContext>>(815);
            __builder.AddComponentParameter(816, "Value", _editorContext);
            // The body is passed as a child fragment with its own builder, so the validation
            // summary and fields below are rendered inside the CascadingValue.
            __builder.AddComponentParameter(817, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(818, OperationNotice);
                // The error list renders only when _editorErrors has entries. tabindex -1 lets the
                // list receive focus programmatically, and role alert makes new errors announced.
                if (_editorErrors.Count > 0)
                {
                    __builder2.OpenElement(819, "ul");
                    __builder2.AddAttribute(820, "class", "text-danger fs-grid-validation-summary");
                    __builder2.AddAttribute(821, "role", "alert");
                    __builder2.AddAttribute(822, "tabindex", "-1");
                    __builder2.AddAttribute(823, "b-l76ax3rrkr");
                    foreach (var error in _editorErrors)
                    {
                        __builder2.OpenElement(824, "li");
                        __builder2.AddAttribute(825, "b-l76ax3rrkr");
                        __builder2.AddContent(826, error);
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                // A grid-level EditorTemplate replaces the whole default form for the record in
                // _editingItem. Per-column templates are used only when this is null.
                if (EditorTemplate != null)
                {
                    __builder2.AddContent(827, EditorTemplate(_editingItem!));
                }
                else
                {
                    __builder2.OpenElement(828, "div");
                    __builder2.AddAttribute(829, "class", "fs-grid-modal-form");
                    // ModalGridColumns is exposed as a CSS variable, and each field sets its span
                    // through column.ModalSpan(ModalGridColumns), so the stylesheet can lay fields
                    // out on that many columns.
                    __builder2.AddAttribute(830, "style", "--fs-grid-modal-columns:" + (ModalGridColumns) + ";");
                    __builder2.AddAttribute(831, "b-l76ax3rrkr");
                    foreach (var column in EditorColumns)
                    {
                        __builder2.OpenElement(832, "div");
                        __builder2.AddAttribute(833, "class", "fs-grid-modal-field mb-0");
                        __builder2.AddAttribute(834, "style", "--fs-grid-modal-span:" + (column.ModalSpan(ModalGridColumns)) + ";");
                        __builder2.AddAttribute(835, "b-l76ax3rrkr");
                        __builder2.OpenElement(836, "label");
                        __builder2.AddAttribute(837, "class", "form-label fs-grid-modal-field-label");
                        // The label's for points at EditorInputId only for non-template, non-Label
                        // columns. A Label field's span carries no id, and template content
                        // chooses its own ids.
                        __builder2.AddAttribute(838, "for", column.EditorTemplate == null && column.FieldType != FSGridFieldType.Label ? EditorInputId(column) : null);
                        __builder2.AddAttribute(839, "b-l76ax3rrkr");
                        __builder2.AddContent(840, column.Title);
                        // Required columns get a red asterisk in the label. The actual required
                        // attribute is set per input type below.
                        if (column.Required)
                        {
                            __builder2.AddMarkupContent(841, "<span class=\"text-danger\" b-l76ax3rrkr>*</span>");
                        }
                        __builder2.CloseElement();
                        __builder2.OpenElement(842, "fieldset");
                        __builder2.AddAttribute(843, "class", "fs-grid-modal-control border-0 p-0 m-0");
                        // A disabled fieldset turns off every form control inside, so ReadOnly
                        // columns are locked whichever editor renders, including template editors.
                        __builder2.AddAttribute(844, "disabled", column.ReadOnly);
                        __builder2.AddAttribute(845, "b-l76ax3rrkr");
                        // Editors are chosen in this order: a column template, then the option
                        // editors (Matrix, SelectList, ApiSelectList, ButtonGroup), then the
                        // multi-option component, then the field-type switch.
                        if (column.EditorTemplate != null)
                        {
                            __builder2.AddContent(846, column.EditorTemplate(_editingItem!));
                        }
                        else if (column.FieldType is FSGridFieldType.Matrix or FSGridFieldType.SelectList or FSGridFieldType.ApiSelectList or FSGridFieldType.ButtonGroup)
                        {
                            __builder2.AddContent(847, OptionEditor(column, _editingItem!));
                        }
                        else if (column.HasMultiFieldOptions && column.FieldType is FSGridFieldType.CheckList or FSGridFieldType.MultiSelect)
                        {
                            __builder2.OpenComponent<FSGridMultiOption<TItem>>(848);
                            __builder2.AddComponentParameter(849, "Column", column);
                            __builder2.AddComponentParameter(850, "Value", EditorValue(column));
                            // The component's string value is wrapped in a new ChangeEventArgs, so
                            // EditorValueChanged handles it exactly like a native input's change.
                            __builder2.AddComponentParameter(851, "ValueChanged", EventCallback.Factory.Create<string>(this, value => EditorValueChanged(column, new ChangeEventArgs { Value = value })));
                            __builder2.CloseComponent();
                        }
                        else
                        {
                            switch (column.FieldType)
                            {
                                case FSGridFieldType.Html:
                                    // Read-only Html fields show the formatted DisplayValue
                                    // instead of RichEditor. The surrounding disabled fieldset
                                    // would not stop a custom rich editor that has no form
                                    // controls.
                                    if (column.ReadOnly)
                                    {
                                        __builder2.AddContent(852, DisplayValue(column, _editingItem!));
                                    }
                                    else
                                    {
                                        __builder2.AddContent(853, RichEditor(column, _editingItem!));
                                    }
                                    break;
                                case FSGridFieldType.TextArea:
                                    __builder2.OpenElement(854, "textarea");
                                    __builder2.AddAttribute(855, "id", EditorInputId(column));
                                    // data-fs-grid-text takes column.IsTextEditor here. The
                                    // default text input below always writes "true".
                                    __builder2.AddAttribute(856, "data-fs-grid-text", column.IsTextEditor.ToString().ToLowerInvariant());
                                    // The mask, uppercase flag and culture name are written as
                                    // data attributes on the element. The uppercase flag is set
                                    // when either TextoMaiusculo or UpperCase is true.
                                    __builder2.AddAttribute(857, "data-mask", column.ResolvedMask);
                                    __builder2.AddAttribute(858, "data-uppercase", (column.TextoMaiusculo || column.UpperCase).ToString().ToLowerInvariant());
                                    __builder2.AddAttribute(859, "data-fs-grid-culture", TextCulture.Name);
                                    __builder2.AddAttribute(860, "class", "form-control");
                                    // Rows is raised to at least 2. Example: Rows 0 or 1 renders
                                    // rows="2", and Rows 5 renders rows="5".
                                    __builder2.AddAttribute(861, "rows", Math.Max(2, column.Rows));
                                    __builder2.AddAttribute(862, "required", column.Required);
                                    // maxlength is emitted only for a positive MaxLength. Zero or
                                    // negative gives null, and the attribute is dropped.
                                    __builder2.AddAttribute(863, "maxlength", column.MaxLength > 0 ? column.MaxLength : (int?)null);
                                    __builder2.AddAttribute(864, "placeholder", column.Placeholder);
                                    // onchange fires when the field is committed, usually on blur,
                                    // not on every keystroke as the filters do, so
                                    // EditorValueChanged runs once per edit.
                                    __builder2.AddAttribute(865, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditorValueChanged(column, args)));
                                    __builder2.AddAttribute(866, "b-l76ax3rrkr");
                                    // A textarea takes its text as child content rather than a
                                    // value attribute, so EditorValue is added as content.
                                    __builder2.AddContent(867, EditorValue(column));
                                    __builder2.CloseElement();
                                    break;
                                case FSGridFieldType.Integer:
                                    __builder2.OpenElement(868, "input");
                                    __builder2.AddAttribute(869, "id", EditorInputId(column));
                                    __builder2.AddAttribute(870, "type", "number");
                                    // step 1 makes the native number input reject fractions for
                                    // Integer fields. Decimal and Currency below share one input
                                    // with step "any".
                                    __builder2.AddAttribute(871, "step", "1");
                                    __builder2.AddAttribute(872, "class", "form-control");
                                    __builder2.AddAttribute(873, "required", column.Required);
                                    __builder2.AddAttribute(874, "value", EditorValue(column));
                                    __builder2.AddAttribute(875, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditorValueChanged(column, args)));
                                    __builder2.AddAttribute(876, "b-l76ax3rrkr");
                                    __builder2.CloseElement();
                                    break;
                                case FSGridFieldType.Decimal:
                                case FSGridFieldType.Currency:
                                    __builder2.OpenElement(877, "input");
                                    __builder2.AddAttribute(878, "id", EditorInputId(column));
                                    __builder2.AddAttribute(879, "type", "number");
                                    __builder2.AddAttribute(880, "step", "any");
                                    __builder2.AddAttribute(881, "class", "form-control");
                                    __builder2.AddAttribute(882, "required", column.Required);
                                    __builder2.AddAttribute(883, "value", EditorValue(column));
                                    __builder2.AddAttribute(884, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditorValueChanged(column, args)));
                                    __builder2.AddAttribute(885, "b-l76ax3rrkr");
                                    __builder2.CloseElement();
                                    break;
                                case FSGridFieldType.Date:
                                    // Date fields use FSGridDateEditor with
                                    // EditorDateValue(column, false), while DateTime fields use a
                                    // native input with the true variant. The bool selects which
                                    // date string format is produced.
                                    __builder2.OpenComponent<MIVEMEX.Core.Components.Internal.FSGridDateEditor>(886);
                                    __builder2.AddComponentParameter(887, "Id", EditorInputId(column));
                                    __builder2.AddComponentParameter(888, "Label", column.Title);
                                    __builder2.AddComponentParameter(889, "Required", column.Required);
                                    __builder2.AddComponentParameter(890, "ReadOnly", column.ReadOnly);
                                    __builder2.AddComponentParameter(891, "Value", EditorDateValue(column, false));
                                    __builder2.AddComponentParameter(892, "ValueChanged", EventCallback.Factory.Create<string>(this, value => EditorValueChanged(column, new ChangeEventArgs { Value = value })));
                                    __builder2.CloseComponent();
                                    break;
                                case FSGridFieldType.DateTime:
                                    __builder2.OpenElement(893, "input");
                                    __builder2.AddAttribute(894, "id", EditorInputId(column));
                                    __builder2.AddAttribute(895, "type", "datetime-local");
                                    // For datetime-local the step is in seconds, so step 1 lets
                                    // the picker show and accept seconds.
                                    __builder2.AddAttribute(896, "step", "1");
                                    __builder2.AddAttribute(897, "class", "form-control");
                                    __builder2.AddAttribute(898, "required", column.Required);
                                    __builder2.AddAttribute(899, "value", EditorDateValue(column, true));
                                    __builder2.AddAttribute(900, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditorValueChanged(column, args)));
                                    __builder2.AddAttribute(901, "b-l76ax3rrkr");
                                    __builder2.CloseElement();
                                    break;
                                // Checkbox, Switch and BooleanText share one checkbox input. Only
                                // Switch adds role="switch", and the others get null, so the
                                // attribute is dropped.
                                case FSGridFieldType.Checkbox:
                                case FSGridFieldType.Switch:
                                case FSGridFieldType.BooleanText:
                                    __builder2.OpenElement(902, "div");
                                    __builder2.AddAttribute(903, "class", "form-check fs-grid-modal-check-field");
                                    __builder2.AddAttribute(904, "b-l76ax3rrkr");
                                    __builder2.OpenElement(905, "input");
                                    __builder2.AddAttribute(906, "id", EditorInputId(column));
                                    __builder2.AddAttribute(907, "type", "checkbox");
                                    __builder2.AddAttribute(908, "class", "form-check-input");
                                    __builder2.AddAttribute(909, "role", column.FieldType == FSGridFieldType.Switch ? "switch" : null);
                                    // EditorBoolValue supplies the checked state. A checkbox's
                                    // change event delivers a bool in ChangeEventArgs.Value to
                                    // EditorValueChanged.
                                    __builder2.AddAttribute(910, "checked", EditorBoolValue(column));
                                    __builder2.AddAttribute(911, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditorValueChanged(column, args)));
                                    __builder2.AddAttribute(912, "b-l76ax3rrkr");
                                    __builder2.CloseElement();
                                    __builder2.CloseElement();
                                    break;
                                // Select, FilteredSelect and Radio all render as one native single
                                // select here.
                                case FSGridFieldType.Select:
                                case FSGridFieldType.FilteredSelect:
                                case FSGridFieldType.Radio:
                                    __builder2.OpenElement(913, "select");
                                    __builder2.AddAttribute(914, "id", EditorInputId(column));
                                    __builder2.AddAttribute(915, "class", "form-select");
                                    __builder2.AddAttribute(916, "required", column.Required);
                                    __builder2.AddAttribute(917, "value", EditorValue(column));
                                    __builder2.AddAttribute(918, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditorValueChanged(column, args)));
                                    __builder2.AddAttribute(919, "b-l76ax3rrkr");
                                    __builder2.OpenElement(920, "option");
                                    // The leading option has an empty value, so picking it reports
                                    // an empty value and it shows when EditorValue matches no
                                    // option.
                                    __builder2.AddAttribute(921, "value");
                                    __builder2.AddAttribute(922, "b-l76ax3rrkr");
                                    __builder2.AddContent(923, UI("Selecione"));
                                    __builder2.CloseElement();
                                    foreach (var option in column.ResolvedOptions)
                                    {
                                        __builder2.OpenElement(924, "option");
                                        __builder2.AddAttribute(925, "value", option.Value);
                                        __builder2.AddAttribute(926, "disabled", option.Disabled);
                                        __builder2.AddAttribute(927, "b-l76ax3rrkr");
                                        // OptionText maps each stored option value to its display
                                        // text, and disabled options stay listed but cannot be
                                        // chosen.
                                        __builder2.AddContent(928, OptionText(column, option.Value));
                                        __builder2.CloseElement();
                                    }
                                    __builder2.CloseElement();
                                    break;
                                case FSGridFieldType.Tags:
                                    __builder2.AddContent(929, TagEditor(column, _editingItem!));
                                    break;
                                case FSGridFieldType.CheckList:
                                case FSGridFieldType.MultiSelect:
                                    __builder2.OpenElement(930, "select");
                                    __builder2.AddAttribute(931, "id", EditorInputId(column));
                                    __builder2.AddAttribute(932, "class", "form-select");
                                    __builder2.AddAttribute(933, "multiple");
                                    // The multiple select's visible height is Rows, with a minimum
                                    // of 2.
                                    __builder2.AddAttribute(934, "size", Math.Max(2, column.Rows));
                                    __builder2.AddAttribute(935, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditorValueChanged(column, args)));
                                    __builder2.AddAttribute(936, "b-l76ax3rrkr");
                                    foreach (var option in column.ResolvedOptions)
                                    {
                                        __builder2.OpenElement(937, "option");
                                        __builder2.AddAttribute(938, "value", option.Value);
                                        __builder2.AddAttribute(939, "disabled", option.Disabled);
                                        // An option is preselected when EditorSelections contains
                                        // its value, ignoring case. Example: a stored "abc"
                                        // selects the option "ABC". EditorSelections is called
                                        // once per option.
                                        __builder2.AddAttribute(940, "selected", EditorSelections(column).Contains(option.Value, StringComparer.OrdinalIgnoreCase));
                                        __builder2.AddAttribute(941, "b-l76ax3rrkr");
                                        __builder2.AddContent(942, OptionText(column, option.Value));
                                        __builder2.CloseElement();
                                    }
                                    __builder2.CloseElement();
                                    break;
                                case FSGridFieldType.Color:
                                    __builder2.OpenElement(943, "input");
                                    __builder2.AddAttribute(944, "id", EditorInputId(column));
                                    __builder2.AddAttribute(945, "type", "color");
                                    __builder2.AddAttribute(946, "class", "form-control form-control-color");
                                    __builder2.AddAttribute(947, "value", EditorValue(column));
                                    __builder2.AddAttribute(948, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditorValueChanged(column, args)));
                                    __builder2.AddAttribute(949, "b-l76ax3rrkr");
                                    __builder2.CloseElement();
                                    break;
                                case FSGridFieldType.Upload:
                                    __builder2.AddContent(950, UploadEditor(column, _editingItem!));
                                    break;
                                // Label fields show EditorValue as plain text and offer no input,
                                // which is why their label has no for attribute.
                                case FSGridFieldType.Label:
                                    __builder2.OpenElement(951, "span");
                                    __builder2.AddAttribute(952, "class", "fs-grid-label-value");
                                    __builder2.AddAttribute(953, "b-l76ax3rrkr");
                                    __builder2.AddContent(954, EditorValue(column));
                                    __builder2.CloseElement();
                                    break;
                                // Every field type not matched above, including plain text, gets a
                                // text input with the same mask, uppercase and culture data
                                // attributes as the textarea.
                                default:
                                    __builder2.OpenElement(955, "input");
                                    __builder2.AddAttribute(956, "id", EditorInputId(column));
                                    __builder2.AddAttribute(957, "data-fs-grid-text", "true");
                                    __builder2.AddAttribute(958, "data-mask", column.ResolvedMask);
                                    __builder2.AddAttribute(959, "data-uppercase", (column.TextoMaiusculo || column.UpperCase).ToString().ToLowerInvariant());
                                    __builder2.AddAttribute(960, "data-fs-grid-culture", TextCulture.Name);
                                    __builder2.AddAttribute(961, "type", "text");
                                    __builder2.AddAttribute(962, "class", "form-control");
                                    __builder2.AddAttribute(963, "required", column.Required);
                                    __builder2.AddAttribute(964, "maxlength", column.MaxLength > 0 ? column.MaxLength : (int?)null);
                                    __builder2.AddAttribute(965, "placeholder", column.Placeholder);
                                    __builder2.AddAttribute(966, "value", EditorValue(column));
                                    __builder2.AddAttribute(967, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => EditorValueChanged(column, args)));
                                    __builder2.AddAttribute(968, "b-l76ax3rrkr");
                                    __builder2.CloseElement();
                                    break;
                            }
                        }
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
            }));
            // Closes the cascading component, then the modal body. The footer follows outside the
            // EditContext cascade.
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.OpenElement(969, "div");
            __builder.AddAttribute(970, "class", "modal-footer");
            __builder.AddAttribute(971, "b-l76ax3rrkr");
            __builder.OpenElement(972, "button");
            __builder.AddAttribute(973, "class", "btn btn-secondary");
            // Cancel shares the close button's lock, so the dialog cannot be dismissed mid-save or
            // mid-upload.
            __builder.AddAttribute(974, "disabled", _saving || _uploadsInProgress.Count > 0);
            __builder.AddAttribute(975, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            __builder.AddAttribute(976, "b-l76ax3rrkr");
            __builder.AddContent(977, UI("Cancelar"));
            __builder.CloseElement();
            __builder.OpenElement(978, "button");
            __builder.AddAttribute(979, "class", "btn btn-primary");
            __builder.AddAttribute(980, "disabled", _saving || _uploadsInProgress.Count > 0);
            // Save is locked by the same save and upload condition, so a second save cannot start
            // while one is running.
            __builder.AddAttribute(981, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditorAsync));
            __builder.AddAttribute(982, "b-l76ax3rrkr");
            __builder.AddContent(983, UI("Salvar"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The delete confirmation is shown purely by _selectedDeletePending and renders in place
        // of the root's OperationNotice.
        if (_selectedDeletePending)
        {
            __builder.OpenElement(984, "div");
            __builder.AddAttribute(985, "class", "modal d-block");
            __builder.AddAttribute(986, "tabindex", "-1");
            __builder.AddAttribute(987, "role", "dialog");
            __builder.AddAttribute(988, "aria-modal", "true");
            __builder.AddAttribute(989, "b-l76ax3rrkr");

            __builder.OpenElement(990, "div");
            __builder.AddAttribute(991, "class", ModalDialogClass);
            __builder.AddAttribute(992, "b-l76ax3rrkr");

            __builder.OpenElement(993, "div");
            __builder.AddAttribute(994, "class", "modal-content");
            __builder.AddAttribute(995, "b-l76ax3rrkr");

            __builder.OpenElement(996, "div");
            __builder.AddAttribute(997, "class", "modal-header");
            __builder.AddAttribute(998, "b-l76ax3rrkr");

            __builder.OpenElement(999, "h2");
            __builder.AddAttribute(1000, "class", "modal-title h5");
            __builder.AddAttribute(1001, "b-l76ax3rrkr");
            // Each text in this dialog comes from ConfirmationText, given a configurable parameter
            // and a key string.
            __builder.AddContent(1002, ConfirmationText(TextoTituloExclusao, "delete_title"));
            __builder.CloseElement();

            __builder.OpenElement(1003, "button");
            // The close button, Cancel and Confirm are all locked by _operationBusy, so the dialog
            // cannot be dismissed while the delete runs.
            __builder.AddAttribute(1004, "disabled", _operationBusy);
            __builder.AddAttribute(1005, "class", "btn-close");
            __builder.AddAttribute(1006, "aria-label", UI("Fechar"));
            __builder.AddAttribute(1007, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSelectedDelete));
            __builder.AddAttribute(1008, "b-l76ax3rrkr");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(1009, "div");
            __builder.AddAttribute(1010, "class", "modal-body fs-grid-delete-fields");
            __builder.AddAttribute(1011, "b-l76ax3rrkr");
            __builder.AddContent(1012, OperationNotice);

            __builder.OpenElement(1013, "p");
            __builder.AddAttribute(1014, "b-l76ax3rrkr");
            // TextoConfirmacaoExclusao wins whenever it is non-null. MensagemConfirmacaoExclusao
            // is used only when the first is null.
            __builder.AddContent(1015, ConfirmationText(TextoConfirmacaoExclusao ?? MensagemConfirmacaoExclusao, "delete_message"));
            __builder.CloseElement();

            // Each pending entry shows its Key as data-key and its Value's fields.
            foreach (var entry in _deleteItems)
            {
                __builder.OpenElement(1016, "section");
                __builder.AddAttribute(1017, "class", "fs-grid-delete-item");
                __builder.AddAttribute(1018, "data-key", entry.Key);
                __builder.AddAttribute(1019, "b-l76ax3rrkr");

                __builder.OpenElement(1020, "dl");
                __builder.AddAttribute(1021, "class", "fs-grid-modal-form");
                __builder.AddAttribute(1022, "style", "--fs-grid-modal-columns:" + (ModalGridColumns) + ";");
                __builder.AddAttribute(1023, "b-l76ax3rrkr");
                // The column filter runs again for every entry. Only columns flagged
                // VisibleInDelete are listed, whether or not they are visible in the grid.
                foreach (var column in Colunas.Where(column => column.VisibleInDelete))
                {
                    __builder.OpenElement(1024, "div");
                    __builder.AddAttribute(1025, "class", "fs-grid-modal-field");
                    __builder.AddAttribute(1026, "data-field", column.Name);
                    __builder.AddAttribute(1027, "style", "--fs-grid-modal-span:" + (column.ModalSpan(ModalGridColumns)) + ";");
                    __builder.AddAttribute(1028, "b-l76ax3rrkr");
                    __builder.OpenElement(1029, "dt");
                    __builder.AddAttribute(1030, "b-l76ax3rrkr");
                    __builder.AddContent(1031, column.Title);
                    __builder.CloseElement();
                    __builder.OpenElement(1032, "dd");
                    __builder.AddAttribute(1033, "b-l76ax3rrkr");
                    // The third DisplayValue argument is true here and is not passed in the table
                    // or card views, so the delete summary can format values differently.
                    __builder.AddContent(1034, DisplayValue(column, entry.Value, true));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();

            __builder.OpenElement(1035, "div");
            __builder.AddAttribute(1036, "class", "modal-footer");
            __builder.AddAttribute(1037, "b-l76ax3rrkr");

            __builder.OpenElement(1038, "button");
            __builder.AddAttribute(1039, "type", "button");
            __builder.AddAttribute(1040, "disabled", _operationBusy);
            __builder.AddAttribute(1041, "class", "btn btn-secondary");
            __builder.AddAttribute(1042, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSelectedDelete));
            __builder.AddAttribute(1043, "b-l76ax3rrkr");
            __builder.AddContent(1044, ConfirmationText(TextoBotaoCancelarExclusao, "cancel"));
            __builder.CloseElement();

            __builder.OpenElement(1045, "button");
            __builder.AddAttribute(1046, "type", "button");
            __builder.AddAttribute(1047, "disabled", _operationBusy);
            __builder.AddAttribute(1048, "class", "btn btn-danger");
            // ConfirmSelectedDeleteAsync performs the delete. Cancel and the close button both go
            // to CancelSelectedDelete instead.
            __builder.AddAttribute(1049, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSelectedDeleteAsync));
            __builder.AddAttribute(1050, "b-l76ax3rrkr");
            __builder.AddContent(1051, ConfirmationText(TextoBotaoConfirmarExclusao, "delete"));
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The selection warning uses the plain modal-dialog class rather than ModalDialogClass,
        // has no close button in its header, and does not render OperationNotice.
        if (_selectionWarning)
        {
            __builder.OpenElement(1052, "div");
            __builder.AddAttribute(1053, "class", "modal d-block fs-grid-selection-warning");
            __builder.AddAttribute(1054, "role", "dialog");
            __builder.AddAttribute(1055, "aria-modal", "true");
            __builder.AddAttribute(1056, "tabindex", "-1");
            __builder.AddAttribute(1057, "b-l76ax3rrkr");

            __builder.OpenElement(1058, "div");
            __builder.AddAttribute(1059, "class", "modal-dialog");
            __builder.AddAttribute(1060, "b-l76ax3rrkr");

            __builder.OpenElement(1061, "div");
            __builder.AddAttribute(1062, "class", "modal-content");
            __builder.AddAttribute(1063, "b-l76ax3rrkr");

            __builder.OpenElement(1064, "div");
            __builder.AddAttribute(1065, "class", "modal-header");
            __builder.AddAttribute(1066, "b-l76ax3rrkr");

            __builder.OpenElement(1067, "h2");
            __builder.AddAttribute(1068, "class", "modal-title h5");
            __builder.AddAttribute(1069, "b-l76ax3rrkr");
            __builder.AddContent(1070, ConfirmationText(TextoTituloSelecaoObrigatoria, "warning"));
            __builder.CloseElement();

            __builder.CloseElement();

            __builder.OpenElement(1071, "div");
            __builder.AddAttribute(1072, "class", "modal-body");
            __builder.AddAttribute(1073, "b-l76ax3rrkr");
            __builder.AddContent(1074, ConfirmationText(TextoSelecaoObrigatoria, "selection"));
            __builder.CloseElement();

            __builder.OpenElement(1075, "div");
            __builder.AddAttribute(1076, "class", "modal-footer");
            __builder.AddAttribute(1077, "b-l76ax3rrkr");

            __builder.OpenElement(1078, "button");
            __builder.AddAttribute(1079, "type", "button");
            __builder.AddAttribute(1080, "class", "btn btn-secondary");
            // The only way out is this button, whose lambda clears _selectionWarning. The next
            // render then drops the dialog.
            __builder.AddAttribute(1081, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectionWarning = false));
            __builder.AddAttribute(1082, "b-l76ax3rrkr");
            __builder.AddContent(1083, ConfirmationText(TextoBotaoFecharSelecaoObrigatoria, "close"));
            __builder.CloseElement();

            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
