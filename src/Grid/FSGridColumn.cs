/*
 * Describes one grid column over a typed item: its identity, its value accessor, and its editing,
 * upload, tag, option, filter and visibility settings. Many Portuguese-named properties are
 * aliases that read and write the same storage as an English property. Display text flows from
 * Value through FormatValue into FormatDisplayValue. That method maps option fields through
 * ResolvedOptions and OptionText, and shows BooleanText fields through BooleanValue and the
 * localizer.
 */
using System.Globalization;using MIVEMEX.Core.Selection;using MIVEMEX.Core.Models;using System.ComponentModel;using MIVEMEX.Core.Localization;

namespace MIVEMEX.Core.Grid;

public sealed class FSGridColumn<TItem>
{
    public IReadOnlyList<FSGridOption>? MultiFieldOptions { get; init; }
    public string? OpcoesTextMultiField { get; init; }
    /// <summary>
    /// Names listed in OpcoesTextMultiField win, so "pt; en;" gives ["pt","en"]. Otherwise the
    /// MultiTexts keys of every option are merged case-insensitively, and the result is empty when
    /// neither is set.
    /// </summary>
    public IReadOnlyList<string> MultiTextFields => (OpcoesTextMultiField ?? "").Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries) is {Length:>0} names ? names : MultiFieldOptions?.SelectMany(option=>option.MultiTexts.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? [];
    /// <summary>
    /// Needs both at least one option and at least one text field name.
    /// </summary>
    public bool HasMultiFieldOptions=>MultiFieldOptions is {Count:>0}&&MultiTextFields.Count>0;
    [Description("Nome estável do campo usado por filtros, ordenação e preferências; não é um comando SQL.")]
    public required string Name { get; init; }
    [Description("Rótulo exibido no cabeçalho e nos editores.")]
    public required string Title { get; init; }
    [Description("Obtém o valor do item tipado; os dados e a autorização são fornecidos pelo host.")]
    public required Func<TItem, object?> Value { get; init; }
    public Microsoft.AspNetCore.Components.RenderFragment<TItem>? Template { get; init; }
    public Microsoft.AspNetCore.Components.RenderFragment<TItem>? EditorTemplate { get; init; }
    [Description("Aplica o valor ao modelo do editor; persistência pertence ao OperationHandler do host.")]
    public Action<TItem,object?>? SetValue { get; init; }
    public FSGridFieldType FieldType { get; init; }
    public string PastaUpload { get; init; }
    public string? PrefixoArquivo { get; init; } = "grid";
    public IReadOnlyList<string> ExtensoesPermitidas { get; init; } = [".pdf"];
    public int TamanhoMaximoKB { get; init; } = 10240;
    public bool UploadExibirComoLink { get; init; }
    public string? UploadColunaTexto { get; init; }
    public string AClass { get; init; } = "btn btn-link btn-sm p-0 align-baseline"; public string? AStyle { get; init; }
    public string IClass { get; init; } = "bi bi-eye me-1"; public string? IStyle { get; init; }
    public string UploadBasePath { get; init; } = "/_mivemex/files/";
    public string? TagMogo { get; init; }
    public int MaxTags { get; init; } = 10;
    public bool PermitirNovasTags { get; init; } = true;
    public string Separador { get; init; } = ";";
    /// <summary>
    /// Always splits on ";" and ",", plus Separador, which falls back to ";" when empty. Parts are
    /// trimmed, empties dropped and case-insensitive repeats removed, so with Separador "|" the
    /// text "a|B, b;c" gives ["a","B","c"].
    /// </summary>
    public IReadOnlyList<string> TagValues(string? value)=>(value??"" ).Split(new[]{";",",",string.IsNullOrEmpty(Separador)?";":Separador}.Distinct().ToArray(),StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    public string TagModo { get; init; } = "Tag"; public IReadOnlyDictionary<string,string>? CoresTags { get; init; } public string CorTagPadrao { get; init; } = "#0d6efd"; public string CorTextoTagPadrao { get; init; } = "#ffffff";
    public IFSOptionProvider? OptionProvider { get; init; } public string? ContextoBusca { get; init; } public int MinimoCaracteresBusca { get; init; } = 2; public int LimiteSugestoes { get; init; } = 8;
    public bool ReadOnly { get; init; } public bool BlockInlineEdit { get; init; }
    /// <summary>
    /// Each alias pair shares one property, so if both names are set in an initializer, the one
    /// assigned last wins.
    /// </summary>
    public bool SomenteLeitura { get=>ReadOnly; init=>ReadOnly=value; } public bool BloquearEdicaoInline { get=>BlockInlineEdit; init=>BlockInlineEdit=value; }
    public bool VisivelExcluir { get=>VisibleInDelete; init=>VisibleInDelete=value; }
    public bool Required { get; init; }
    public string? Placeholder { get; init; }
    public string? Mask { get; init; }
    public string? Mascara { get=>Mask; init=>Mask=value; }
    public bool TextoMaiusculo { get; init; }
    public bool UpperCase { get; init; }
    public bool IsTextEditor=>FieldType is FSGridFieldType.Text or FSGridFieldType.LongText;
    /// <summary>
    /// Only Text and LongText editors get a mask; other field types report none.
    /// </summary>
    public string? ResolvedMask=>IsTextEditor ? FSGridText.ResolveMask(Mask) : null;
    /// <summary>
    /// Non-text fields pass through unchanged. Either upper-case flag upper-cases with the given
    /// culture, or the current one, before the mask is applied.
    /// </summary>
    public string? NormalizeInput(string? value,CultureInfo? culture=null)
    {if(!IsTextEditor){return value;}if(TextoMaiusculo||UpperCase){value=value?.ToUpper(culture ?? CultureInfo.CurrentCulture);}return FSGridText.ApplyMask(value,ResolvedMask);}
    public int MaxLength { get; init; }
    public int ColunasModal { get; init; } = 1;
    public int ModalColumns { get=>ColunasModal; init=>ColunasModal=value; }
    /// <summary>
    /// ColunasModal is capped by the layout width, which is itself clamped to 1..4: span 3 in a
    /// 2-column layout gives 2, and columns 10 caps at 4.
    /// </summary>
    public int ModalSpan(int columns)=>Math.Clamp(ColunasModal,1,Math.Clamp(columns,1,4));
    public int Rows { get; init; } = 4;
    public IReadOnlyList<string>? Options { get; init; }
    public IReadOnlyList<FSOption>? OptionItems { get; init; }
    public object? Opcoes { get; init; }
    public string? OpcoesValores { get; init; }
    public bool IsOptionField=>FieldType is FSGridFieldType.Combobox or FSGridFieldType.CheckList or FSGridFieldType.CheckBoxList or FSGridFieldType.ToggleButton or FSGridFieldType.BooleanCheckBox or FSGridFieldType.BooleanRadioButton;
    /// <summary>
    /// The source is chosen in this order: MultiFieldOptions, then OptionItems, then Opcoes as
    /// FSOption items, then string labels.
    /// </summary>
    public IReadOnlyList<FSOption> ResolvedOptions
    {
        get
        {
            // Multi-field options return directly, skipping the blank and duplicate filtering
            // applied below.
            if(MultiFieldOptions!=null){return MultiFieldOptions.Select(option=>new FSOption(option.Value,option.Text,option.Disabled)).ToArray();}
            IEnumerable<FSOption> source;
            if(OptionItems != null){source = OptionItems;}
            else if(Opcoes is IEnumerable<FSOption> optionItems){source = optionItems;}
            else
            {
                // Labels come from Opcoes as strings, or from Opcoes as one ";" text with empty
                // entries kept, or from Options.
                string[] labels =
                    Opcoes is IEnumerable<string> optionStrings ? optionStrings.ToArray()
                    : Opcoes is string text ? text.Split(';', StringSplitOptions.TrimEntries)
                    : Options?.ToArray() ?? [];
                string[]? ids = OpcoesValores?.Split(';', StringSplitOptions.TrimEntries);
                // Values pair with labels by position, and a missing value reuses the label:
                // "A;B;C" with OpcoesValores "1;2" gives (1,A), (2,B), (C,C).
                source = labels.Select((label,index)=>new FSOption(ids is not null&&index<ids.Length?ids[index]:label,label));
            }
            // Options with blank values are dropped, and only the first of case-insensitively
            // equal values is kept.
            return source.Where(option=>!string.IsNullOrWhiteSpace(option.Value)).DistinctBy(option=>option.Value,StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
    public bool TranslateOptions { get; init; }

    public bool TraduzirOpcoesGlobalResources { get=>TranslateOptions; init=>TranslateOptions=value; }
    public string ClasseRecursoOpcoes { get=>OptionResourceClass; init=>OptionResourceClass=value; }
    public string OptionResourceClass { get; init; } = "Resource";
    public IReadOnlyDictionary<string,string>? OptionResourceKeys { get; init; }
    public string OptionText(string? value, IFSLocalizer? localizer)
    {
        // Blank input is returned as given, which can be null.
        if(string.IsNullOrWhiteSpace(value)){return value!;}
        // Stored values match options case-insensitively, and an unmatched value is shown as
        // itself.
        string text=ResolvedOptions.FirstOrDefault(option=>option.Value.Equals(value,StringComparison.OrdinalIgnoreCase))?.Text??value;
        if(!TranslateOptions||localizer is null){return text;}
        // The resource key comes from OptionResourceKeys by stored value, otherwise from the
        // option text.
        string key=OptionResourceKeys?.GetValueOrDefault(value)??text;if(string.IsNullOrWhiteSpace(key)){return text;}
        string resolved=localizer.Get(key,text);
        // The plain key is looked up first with the option text as default. The class-qualified
        // key, such as "Resource.key", is looked up last with that result as its default.
        return string.IsNullOrWhiteSpace(OptionResourceClass)?resolved:localizer.Get(OptionResourceClass.Trim()+"."+key,resolved);
    }
    public string FormatDisplayValue(TItem item, IFSLocalizer? localizer = null, IFormatProvider? provider=null)
    {
        string v=FormatValue(item,provider);
        // BooleanText ignores the formatted string: null gives empty, and without a localizer true
        // and false show as "Sim" and "Não".
        if(FieldType==FSGridFieldType.BooleanText){bool? b=BooleanValue(item);return b.HasValue ? localizer?.Get(b.Value?"grid.boolean_true":"grid.boolean_false",b.Value?"Sim":"Não") ?? (b.Value?"Sim":"Não") : "";}
        // Multi-value fields split the stored text into tags and map each one, so "a;b" can show
        // as "Alpha, Beta".
        return !IsOptionField?v:(FieldType is FSGridFieldType.CheckList or FSGridFieldType.CheckBoxList or FSGridFieldType.ToggleButton ? string.Join(", ",TagValues(v).Select(tag=>OptionText(tag,localizer))) : OptionText(v,localizer));
    }
    public string? CodigoValor { get; init; }
    /// <summary>
    /// Badges use untranslated option text with one fixed CSS class.
    /// </summary>
    public IEnumerable<(string, string)> CheckListBadgeKeys(string? value)=>TagValues(value).Select(tag=>(OptionText(tag,null),"text-bg-secondary"));
    /// <summary>
    /// Null, DBNull and blank give null, and a bool is returned as is. Any other value is true only
    /// for "true", "1", "sim" or "yes" after trimming and lower-casing, so " Yes " is true and "0"
    /// is false.
    /// </summary>
    public bool? BooleanValue(TItem item){var v=Value(item);if(v is null||v is DBNull||string.IsNullOrWhiteSpace(v.ToString())){return null;} return v is bool b?b:v.ToString()!.Trim().ToLowerInvariant() is "true" or "1" or "sim" or "yes";}
    public bool Sortable { get; init; } = true;
    public bool Searchable { get; init; } = true;
    public bool Filterable { get; init; } = true;
    public FSGridFilterKind FilterKind { get; init; }
    public bool ExactFilter { get; init; }
    public IReadOnlyList<string>? FilterOptions { get; init; }
    public bool ToolbarOptionFilter { get; init; }
    public bool TranslateToolbarOptions { get; init; }
    public IReadOnlyDictionary<string,string>? ToolbarOptionResourceKeys { get; init; }
    public bool ToolbarOptionCount { get; init; }
    public bool ToolbarColored { get; init; }
    public string ToolbarFilterDefaultColor { get; init; } = "transparent";
    public IReadOnlyDictionary<string,string>? ToolbarFilterColors { get; init; }
    public IReadOnlyDictionary<string,string>? ToolbarFilterActionColors { get; init; }
    public string ToolbarFilterDefaultActionColor { get; init; }
    public string ToolbarFilterDefaultTextColor { get; init; } = "inherit";
    public IReadOnlyDictionary<string,string>? CoresFiltroToolbarAcao { get=>ToolbarFilterActionColors; init=>ToolbarFilterActionColors=value; }
    public string CorFiltroToolbarAcaoPadrao { get=>ToolbarFilterDefaultActionColor; init=>ToolbarFilterDefaultActionColor=value; }
    public bool Groupable { get; init; } = true;
    public bool Visible { get; init; } = true;
    public bool VisibleInNew { get; init; } = true;
    public bool VisibleInDelete { get; init; } = true;
    public bool VisibleInEdit { get; init; } = true;
    public bool VisibleInColumnSelector { get; init; } = true;
    public int VisualGroup { get; init; }
    public string? VisualGroupTitle { get; init; }
    public bool ShowTitleInVisualGroup { get; init; }
    public int GrupoVisualizacao { get=>VisualGroup; init=>VisualGroup=value; }
    public string? TituloGrupoVisualizacao { get=>VisualGroupTitle; init=>VisualGroupTitle=value; }
    public bool ExibirTituloNoGrupo { get=>ShowTitleInVisualGroup; init=>ShowTitleInVisualGroup=value; }
    public string? Width { get; init; }
    public string? CssClass { get; init; }
    public string? Format { get; init; }

    /// <summary>
    /// IFormattable values use Format and the provider, so decimal 1234.5 with "N2" under pt-BR
    /// gives "1.234,50"; null gives an empty string.
    /// </summary>
    public string FormatValue(TItem item, IFormatProvider? provider = null)
    {
        var value = Value(item);
        return value is null ? string.Empty : value is IFormattable formattable
            ? formattable.ToString(Format, provider) ?? string.Empty
            : value.ToString() ?? string.Empty;
    }
}
