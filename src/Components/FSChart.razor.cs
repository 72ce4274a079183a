/*
 * Prepares the data, scales and coordinates for a Blazor chart component, which draws bar, line
 * and area charts as SVG and pie and doughnut charts as a CSS conic-gradient. On each parameter
 * set, BuildData takes exactly one data source in priority order: structured items from FonteDados
 * or FonteDadosJson, then the Series parameter, then SeriesTexto, then the semicolon list in
 * Valores. It then pads labels and values to a common length and may reorder date labels. The
 * result is cached in _chartData. Every scale, coordinate, legend and gradient property reads that
 * cache, so they reflect only the parameters seen at the last OnParametersSet.
 */
using MIVEMEX.Core.Models;
using MIVEMEX.Core.Security;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Components;

namespace MIVEMEX.Core.Components;

/// <summary>
/// Representa um gráfico interno simples do FSForm. Por padrão usa o campo dinâmico Valor, mas desconhece
/// qualquer entidade do banco e, portanto, continua genérico.
/// </summary>
public partial class FSChart : FSComponentBase
{
    /// <summary>
    /// Drawing width in SVG units. The margins reserve room for axis text, so the plot area is 860
    /// - 56 - 18 = 786 units wide.
    /// </summary>
    private const double SvgWidth = 860;
    private const double MarginLeft = 56;
    private const double MarginRight = 18;
    private const double MarginTop = 18;
    private const double MarginBottom = 58;

    /// <summary>
    /// Starts empty, so any computed property read before the first OnParametersSet sees no labels
    /// and no series.
    /// </summary>
    private ChartDataSet _chartData = ChartDataSet.Empty;

    [Parameter] public int ID_Componente { get; set; }
    [Parameter] public string TipoGrafico { get; set; } = "bar";
    [Parameter] public string? LabelsTexto { get; set; }
    [Parameter] public string? Valores { get; set; }
    [Parameter] public IReadOnlyList<string> Labels { get; set; } = Array.Empty<string>();
    [Parameter] public IReadOnlyList<FSChartSeries> Series { get; set; } = Array.Empty<FSChartSeries>();
    [Parameter] public string? SeriesTexto { get; set; }
    [Parameter] public IReadOnlyList<string> Cores { get; set; } = Array.Empty<string>();
    [Parameter] public string? CoresTexto { get; set; }
    [Parameter] public string? Titulo { get; set; }
    [Parameter] public string? Subtitulo { get; set; }
    [Parameter] public int Altura { get; set; } = 320;
    [Parameter] public bool MostrarLegenda { get; set; } = true;
    [Parameter] public bool MostrarGrade { get; set; } = true;
    [Parameter] public bool MostrarValores { get; set; } = true;
    [Parameter] public bool MostrarPercentuais { get; set; }
    [Parameter] public string? PrefixoValor { get; set; }
    [Parameter] public string? SufixoValor { get; set; }
    [Parameter] public int CasasDecimais { get; set; }
    [Parameter] public bool EmpilharSeries { get; set; }
    [Parameter] public string? ChartCssClass { get; set; }
    /// <summary>Fonte direta de dados para o componente. Aceita listas de objetos, IDictionary e JsonElement.</summary>
    [Parameter] public object? FonteDados { get; set; }
    /// <summary>JSON direto de apoio, útil para criação puramente dinâmica sem registrar entidade de banco.</summary>
    [Parameter] public string? FonteDadosJson { get; set; }
    /// <summary>Nome do campo de categoria nos dados. Quando vazio, usa aliases comuns.</summary>
    [Parameter] public string? CampoCategoria { get; set; }
    /// <summary>Nome do campo numérico nos dados. Quando vazio, usa aliases comuns.</summary>
    [Parameter] public string? CampoValor { get; set; }
    /// <summary>Nome do campo que define a série nos dados. Quando vazio, usa aliases comuns.</summary>
    [Parameter] public string? CampoSerie { get; set; }
    /// <summary>Nome do campo de cor nos dados.</summary>
    [Parameter] public string? CampoCor { get; set; }
    /// <summary>Título exibido ao longo da régua do eixo vertical.</summary>
    [Parameter] public string? TituloEixoY { get; set; }
    /// <summary>Valor mínimo fixo do eixo vertical. Combinado com ValorMaximoEixoY substitui a escala automática.</summary>
    [Parameter] public decimal ValorMinimoEixoY { get; set; }
    /// <summary>Valor máximo fixo do eixo vertical. Quando maior que o mínimo, a escala automática é substituída.</summary>
    [Parameter] public decimal ValorMaximoEixoY { get; set; }
    /// <summary>Ordena e formata as categorias como datas cronológicas dentro do eixo horizontal.</summary>
    [Parameter] public bool TratarEixoXComoData { get; set; }
    /// <summary>Formato de data do eixo horizontal, como "dd/MM" ou "dd/MM/yyyy".</summary>
    [Parameter] public string FormatoDataEixoX { get; set; } = "dd/MM";
    /// <summary>Quantidade de divisões exibidas no eixo vertical.</summary>
    [Parameter] public int QuantidadeDivisoesEixoY { get; set; } = 4;
    /// <summary>Ordena as categorias de forma crescente quando elas forem datas válidas.</summary>
    [Parameter] public bool OrdenarEixoXData { get; set; } = true;

    /// <summary>
    /// Sets the base component's layout defaults: title above the field, and label and input
    /// columns each taking half of the row.
    /// </summary>
    public FSChart()
    {
        PosicaoTitulo = "topo";
        LabelCssClass = "form-label fw-bold ps-3";
        ContainerCssClass = string.Empty;
        RowCssClass = "row g-3 align-items-start";
        LabelColumnCssClass = "col-md-6";
        InputColumnCssClass = "col-md-6";
    }

    /// <summary>
    /// Rebuilt on every parameter change because the derived properties read only this cache and
    /// never the raw parameters.
    /// </summary>
    protected override void OnParametersSet() => _chartData = BuildData();

    private ChartDataSet ChartData => _chartData;

    private string ContainerId => $"componente_{ID_Componente}";
    /// <summary>
    /// A positive ID_Componente is used as a number. Otherwise EffectiveId is passed through
    /// SafeToken, so "a b-1" becomes "fsChart_a_b_1".
    /// </summary>
    private string RootId => "fsChart_" + (ID_Componente > 0 ? ID_Componente.ToString(CultureInfo.InvariantCulture) : SafeToken(EffectiveId));
    private string ResolvedChartCssClass => !string.IsNullOrWhiteSpace(ChartCssClass) ? ChartCssClass : "fs-chart rounded border bg-white p-3 shadow-sm";
    private string ResolvedLabelColumnCssClass => GetResolvedLabelColumnCssClass();
    private string ResolvedInputColumnCssClass => GetResolvedInputColumnCssClass();
    private string ResolvedLabelCssClass => GetResolvedLabelCssClass();
    /// <summary>
    /// Matching is trimmed and case-insensitive and accepts Portuguese and English names. Any
    /// unrecognized value, including an empty one, renders as a bar chart.
    /// </summary>
    private string ChartType => TipoGrafico.Trim().ToLowerInvariant() switch
    {
        "line" or "linha" => "line",
        "area" or "área" => "area",
        "pizza" or "pie" => "pie",
        "donut" or "rosca" or "doughnut" => "doughnut",
        _ => "bar"
    };
    private bool IsCircular => ChartType is "pie" or "doughnut";
    /// <summary>
    /// Height is floored at 220. The default 320 leaves a plot height of 320 - 18 - 58 = 244, and
    /// the floor leaves 144.
    /// </summary>
    private int ChartHeight => Math.Max(220, Altura);
    private string ChartHeightString => $"{ChartHeight}px";
    private double PlotWidth => SvgWidth - MarginLeft - MarginRight;
    private double PlotHeight => ChartHeight - MarginTop - MarginBottom;
    private double PlotBottom => ChartHeight - MarginBottom;
    private double PlotMiddle => MarginTop + PlotHeight / 2;
    /// <summary>
    /// At least one division, so TickValue and TickY never divide by zero.
    /// </summary>
    private int TickCount => Math.Max(1, QuantidadeDivisoesEixoY);
    private ChartSeriesData PrimarySeries => ChartData.Series.FirstOrDefault() ?? ChartSeriesData.Empty;
    private decimal MinimumValue => ResolveMinimum();
    private decimal MaximumValue => ResolveMaximum();
    /// <summary>
    /// The range is floored at 1, so ValueY can always divide by it, even when every value is zero.
    /// </summary>
    private decimal ValueRange => Math.Max(1, MaximumValue - MinimumValue);
    private string NoDataText => Localizer.Get("chart.no_data", "Nenhum dado para exibir.");
    private string TotalText => Localizer.Get("common.total", "Total");
    private string ItemText => Localizer.Get("chart.item", "Item");
    private string SeriesText => Localizer.Get("chart.series", "Série");

    private ChartDataSet BuildData()
    {
        // Entries from CoresTexto come before Cores, and each passes through SafeColor. The
        // default colors fill in when both are empty, so palette[index % palette.Count] never
        // divides by zero.
        var palette = ParseList(CoresTexto).Concat(Cores).Select(SafeColor).ToList();
        if (palette.Count == 0) palette.AddRange(DefaultColors);
        // A non-empty Labels parameter replaces LabelsTexto entirely. Blank entries are dropped
        // and the rest are trimmed.
        var labels = (Labels.Count > 0 ? Labels.AsEnumerable() : ParseList(LabelsTexto)).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToList();
        // Structured data takes priority. When it yields any points, Series, SeriesTexto and
        // Valores are ignored.
        var structured = ExtractDataPoints();
        List<ChartSeriesData> series;
        if (structured.Count > 0)
        {
            series = BuildStructuredSeries(structured, labels, palette);
        }
        else if (Series.Count > 0)
        {
            series = Series.Select((item, index) =>
            {
                var name = string.IsNullOrWhiteSpace(item.Name) ? $"{SeriesText} {index + 1}" : item.Name;
                var values = item.Values.ToList();
                var color = SafeColor(string.IsNullOrWhiteSpace(item.Color) ? palette[index % palette.Count] : item.Color);
                // A lone series gets one palette color per point, as pies and single-series bars
                // use. With several series, each series has one color.
                var pointColors = Series.Count != 1 ? new List<string> { color } : Enumerable.Range(0, Math.Max(1, item.Values.Count)).Select(point => palette[point % palette.Count]).ToList();
                return new ChartSeriesData(name, values, color, pointColors);
            }).ToList();
        }
        else
        {
            series = ParseSeriesText(palette);
            if (series.Count == 0)
            {
                // Last fallback: one unnamed series from Valores, titled with Titulo or with
                // "Série 1".
                var values = ParseDecimals(Valores);
                if (values.Count > 0)
                {
                    // Colors cover the longer of labels and values, so labels without values still
                    // get a color.
                    var pointColors = Enumerable.Range(0, Math.Max(labels.Count, values.Count)).Select(index => palette[index % palette.Count]).ToList();
                    series.Add(new ChartSeriesData(string.IsNullOrWhiteSpace(Titulo) ? $"{SeriesText} 1" : Titulo!, values, pointColors[0], pointColors));
                }
            }
        }

        // Pads to the longest list. With two labels and a series of four values, labels "Item 3"
        // and "Item 4" are added, and a shorter series is filled with zeros.
        var total = Math.Max(labels.Count, series.Select(item => item.Values.Count).DefaultIfEmpty(0).Max());
        while (labels.Count < total) labels.Add($"{ItemText} {labels.Count + 1}");
        foreach (var item in series)
        {
            while (item.Values.Count < total) item.Values.Add(0);
            // Guarantees at least one point color, so PointColor can always index modulo the
            // count.
            if (item.PointColors.Count == 0) item.PointColors.Add(item.Color);
        }
        // Runs after padding, so every series has a value at every label index that SortDates
        // reorders.
        SortDates(labels, series);
        return new ChartDataSet(labels, series);
    }

    /// <summary>
    /// Replaces labels with the distinct categories in order of first appearance, compared
    /// case-insensitively. A blank category is named "Item n", where n is one more than the number
    /// of labels found so far. Each point is rewritten with its final label, so the grouping below
    /// compares against exact label text.
    /// </summary>
    private List<ChartSeriesData> BuildStructuredSeries(List<ChartDataPoint> points, List<string> labels, List<string> palette)
    {
        labels.Clear();
        for (var position = 0; position < points.Count; position++)
        {
            var point = points[position];
            var label = string.IsNullOrWhiteSpace(point.Category) ? $"{ItemText} {labels.Count + 1}" : point.Category.Trim();
            points[position] = point with { Category = label };
            if (!labels.Contains(label, StringComparer.OrdinalIgnoreCase)) labels.Add(label);
        }
        // One series results when the chart is circular, or when no series field is set and no
        // point names a series. Points in the same category are summed, and each category's color
        // is the first non-blank point color, else the palette color.
        if (IsCircular || (string.IsNullOrWhiteSpace(CampoSerie) && points.All(point => string.IsNullOrWhiteSpace(point.SeriesName))))
        {
            var values = new List<decimal>();
            var colors = new List<string>();
            for (var index = 0; index < labels.Count; index++)
            {
                var matches = points.Where(point => point.Category.Equals(labels[index], StringComparison.OrdinalIgnoreCase)).ToList();
                values.Add(matches.Sum(point => point.Value));
                colors.Add(SafeColor(matches.Select(point => point.Color).FirstOrDefault(color => !string.IsNullOrWhiteSpace(color)) ?? palette[index % palette.Count]));
            }
            return
            [
                new ChartSeriesData(string.IsNullOrWhiteSpace(Titulo) ? $"{SeriesText} 1" : Titulo!, values, colors[0], colors)
            ];
        }
        // Otherwise each distinct series name, with blank names grouped as "Série 1", becomes a
        // series. Each series has one summed value per label, with zero where it has no point, and
        // a single color.
        return points
            .Select(point => string.IsNullOrWhiteSpace(point.SeriesName) ? $"{SeriesText} 1" : point.SeriesName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select((name, index) =>
            {
                var matches = points.Where(point => (string.IsNullOrWhiteSpace(point.SeriesName) ? $"{SeriesText} 1" : point.SeriesName.Trim()).Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
                var values = labels.Select(label => matches.Where(point => point.Category.Equals(label, StringComparison.OrdinalIgnoreCase)).Sum(point => point.Value)).ToList();
                var color = SafeColor(matches.Select(point => point.Color).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? palette[index % palette.Count]);
                return new ChartSeriesData(name, values, color, [color]);
            })
            .ToList();
    }

    /// <summary>Extrai pontos de IEnumerable, Dictionary e JSON sem acoplar o gráfico ao banco.</summary>
    private List<ChartDataPoint> ExtractDataPoints()
    {
        // FonteDados is read first. The JSON text is parsed only when FonteDados contributes no
        // items.
        var rawItems = new List<object>();
        AppendRaw(rawItems, FonteDados);
        if (rawItems.Count == 0 && !string.IsNullOrWhiteSpace(FonteDadosJson))
        {
            try
            {
                // Elements are cloned because they must outlive the JsonDocument disposed at the
                // end of this block. A JSON array contributes each element, and any other root is
                // one item.
                using var json = JsonDocument.Parse(FonteDadosJson);
                if (json.RootElement.ValueKind == JsonValueKind.Array) rawItems.AddRange(json.RootElement.EnumerateArray().Select(item => (object)item.Clone())); else rawItems.Add(json.RootElement.Clone());
            }
            catch (JsonException) { return []; }
        }
        var points = new List<ChartDataPoint>();
        foreach (var item in rawItems)
        {
            // An item is kept only if it has a value field that parses as a decimal. Category,
            // series and color are optional and become empty strings when absent.
            if (!TryValue(item, Candidates(CampoValor, "Valor", "Value", "Total", "Quantidade", "Amount", "Y"), out var valueSource) || !TryDecimal(valueSource, out var value)) continue;
            TryValue(item, Candidates(CampoCategoria, "Label", "Labels", "Categoria", "Category", "Nome", "Name", "Periodo", "Mes"), out var categorySource);
            TryValue(item, Candidates(CampoSerie, "Serie", "Series", "SerieNome", "SeriesName", "Grupo", "Group"), out var seriesSource);
            TryValue(item, Candidates(CampoCor, "Cor", "Color", "Colour"), out var colorSource);
            points.Add(new ChartDataPoint(Text(categorySource), value, Text(seriesSource), Text(colorSource)));
        }
        return points;
    }

    /// <summary>
    /// Flattens a source into records. JSON array elements are added one by one. A dictionary or
    /// any other JsonElement is one record, and this check comes before the IEnumerable test so a
    /// dictionary is not split into its entries. Strings are excluded from enumeration. Other
    /// collections contribute each non-null element, and any other object is a single record.
    /// </summary>
    private static void AppendRaw(List<object> target, object? source)
    {
        if (source is null) return;
        if (source is JsonElement { ValueKind: JsonValueKind.Array } array) { foreach (var item in array.EnumerateArray()) target.Add(item); return; }
        if (source is IDictionary or JsonElement) { target.Add(source); return; }
        if (source is System.Collections.IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable) if (item is not null) target.Add(item);
            return;
        }
        target.Add(source);
    }

    /// <summary>
    /// An explicit field name comes first, followed by the aliases, with duplicates removed
    /// case-insensitively.
    /// </summary>
    private static IReadOnlyList<string> Candidates(string? primary, params string[] aliases)
        => (string.IsNullOrWhiteSpace(primary) ? aliases : [primary.Trim(), .. aliases]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Looks up a JSON object property, then a dictionary key, then a public instance property
    /// found by reflection, all case-insensitively. For JSON and dictionaries, the first entry in
    /// the source's own order that matches any candidate is taken. A reflected property counts as
    /// found even when its value is null.
    /// </summary>
    private static bool TryValue(object source, IReadOnlyList<string> names, out object? value)
    {
        value = null;
        if (source is JsonElement element && element.ValueKind == JsonValueKind.Object)
            foreach (var property in element.EnumerateObject()) if (names.Contains(property.Name, StringComparer.OrdinalIgnoreCase)) { value = property.Value; return true; }
        if (source is IDictionary dictionary) foreach (DictionaryEntry entry in dictionary) if (names.Contains(Text(entry.Key), StringComparer.OrdinalIgnoreCase)) { value = entry.Value; return true; }
        foreach (var name in names)
        {
            var property = source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property?.CanRead == true) { value = property.GetValue(source); return true; }
        }
        return false;
    }

    /// <summary>
    /// A JSON number is read directly. Other JSON values use their text, and a decimal is returned
    /// as is. Text is tried first with the invariant culture without thousands separators, so "1.5"
    /// is 1.5, and then with the localizer culture, which lets "1,5" parse under a comma-decimal
    /// culture.
    /// </summary>
    private bool TryDecimal(object? value, out decimal result)
    {
        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out result)) return true;
            value = element.ToString();
        }
        if (value is decimal decimalValue) { result = decimalValue; return true; }
        var text = Text(value);
        return decimal.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) || decimal.TryParse(text, NumberStyles.Any, Localizer.Culture, out result);
    }

    /// <summary>
    /// The format is entries separated by ";;", each written as name|values|color, with the values
    /// separated by ";". For example, "A|1;2;3;;B|4;5" gives two series. Entries without a values
    /// segment or without any parseable number are skipped. A missing color uses the palette
    /// position given by the number of series accepted so far.
    /// </summary>
    private List<ChartSeriesData> ParseSeriesText(List<string> palette)
    {
        var result = new List<ChartSeriesData>();
        foreach (var part in (SeriesTexto ?? string.Empty).Split(";;", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var segments = part.Split('|');
            if (segments.Length < 2) continue;
            var values = ParseDecimals(segments[1]);
            if (values.Count == 0) continue;
            var color = SafeColor(segments.Length > 2 ? segments[2] : palette[result.Count % palette.Count]);
            result.Add(new ChartSeriesData(string.IsNullOrWhiteSpace(segments[0]) ? $"{SeriesText} {result.Count + 1}" : segments[0].Trim(), values, color, [color]));
        }
        return result;
    }

    /// <summary>
    /// Unparseable entries are dropped rather than stored as zero, so the values after them shift
    /// to earlier label positions.
    /// </summary>
    private List<decimal> ParseDecimals(string? source)
    {
        var values = new List<decimal>();
        foreach (var value in ParseList(source))
            if (decimal.TryParse(value, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed) || decimal.TryParse(value, NumberStyles.Any, Localizer.Culture, out parsed))
                values.Add(parsed);
        return values;
    }

    private static IEnumerable<string> ParseList(string? source) => (source ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Every color goes through FSCssSecurity.Color, with "#0d6efd" as the fallback argument,
    /// before being used.
    /// </summary>
    private static string SafeColor(string? color) => FSCssSecurity.Color(color, "#0d6efd");
    /// <summary>
    /// A JsonElement gives its text. Other values convert with the invariant culture, and null
    /// gives an empty string.
    /// </summary>
    private static string Text(object? value) => value is JsonElement element ? element.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Applies only to non-circular charts with date mode on. If any label fails to parse as a
    /// date, nothing is changed. With OrdenarEixoXData off, the labels keep their order even though
    /// they all parsed.
    /// </summary>
    private void SortDates(List<string> labels, List<ChartSeriesData> series)
    {
        if (!TratarEixoXComoData || IsCircular || labels.Count == 0) return;
        var parsed = new List<DateLabel>();
        for (var index = 0; index < labels.Count; index++)
        {
            if (!TryDate(labels[index], out var date)) return;
            parsed.Add(new DateLabel(index, labels[index], date));
        }
        if (OrdenarEixoXData) parsed = parsed.OrderBy(item => item.Date).ToList();
        labels.Clear();
        labels.AddRange(parsed.Select(item => item.Label));
        foreach (var item in series)
        {
            // Each series is rebuilt by the original indexes kept in DateLabel. Point colors move
            // with their values only when there is one color per value, and otherwise they are
            // left as they are.
            var values = parsed.Select(entry => item.Values[entry.Index]).ToList();
            var colors = item.PointColors.Count == item.Values.Count ? parsed.Select(entry => item.PointColors[entry.Index]).ToList() : item.PointColors.ToList();
            item.Values.Clear(); item.Values.AddRange(values);
            item.PointColors.Clear(); item.PointColors.AddRange(colors);
        }
    }

    /// <summary>
    /// The localizer culture is tried before the invariant culture, so day/month order in ambiguous
    /// strings follows the localizer culture first.
    /// </summary>
    private bool TryDate(string value, out DateTime date)
        => DateTime.TryParse(value, Localizer.Culture, DateTimeStyles.None, out date)
           || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Date labels are reformatted with FormatoDataEixoX, falling back to "dd/MM" when it is blank.
    /// Other labels longer than 12 characters are cut. For example, "Faturamento mensal" becomes
    /// "Faturamento...".
    /// </summary>
    private string FormatAxisLabel(string value)
    {
        if (TratarEixoXComoData && TryDate(value, out var date))
            return date.ToString(string.IsNullOrWhiteSpace(FormatoDataEixoX) ? "dd/MM" : FormatoDataEixoX, Localizer.Culture);
        return value.Trim().Length > 12 ? value.Trim()[..12].TrimEnd() + "..." : value.Trim();
    }

    /// <summary>
    /// A fixed axis applies only when the maximum exceeds the minimum. Otherwise the floor is the
    /// smallest of zero, ValorMinimoEixoY and the lowest data value, so values 5 and -3 give -3,
    /// and all-positive data starts at 0.
    /// </summary>
    private decimal ResolveMinimum() => ValorMaximoEixoY > ValorMinimoEixoY
        ? ValorMinimoEixoY
        : Math.Min(ValorMinimoEixoY, Math.Min(0, ChartData.Series.SelectMany(series => series.Values).DefaultIfEmpty(0).Min()));
    private decimal ResolveMaximum()
    {
        if (ValorMaximoEixoY > ValorMinimoEixoY) return ValorMaximoEixoY;
        // Stacked charts with more than one series scale to the largest per-category sum across
        // series. With two series, values 4 and 6 at one label reach 10.
        if (EmpilharSeries && ChartData.Series.Count > 1)
            return Math.Max(1, Enumerable.Range(0, ChartData.Labels.Count).Select(index => ChartData.Series.Sum(series => series.Values[index])).DefaultIfEmpty(0).Max());
        // Otherwise the maximum is the largest data value or ValorMinimoEixoY, never below 1.
        return Math.Max(1, Math.Max(ValorMinimoEixoY, ChartData.Series.SelectMany(series => series.Values).DefaultIfEmpty(0).Max()));
    }
    /// <summary>
    /// Tick 0 is the top of the axis. With a minimum of 0, a range of 100 and 4 divisions, tick 1
    /// is 75.
    /// </summary>
    private decimal TickValue(int tick) => MinimumValue + ValueRange * (TickCount - tick) / TickCount;
    /// <summary>
    /// With a plot height of 244 and 4 divisions, tick 1 sits at 18 + 61 = 79.
    /// </summary>
    private double TickY(int tick) => MarginTop + PlotHeight * tick / TickCount;
    /// <summary>
    /// The SVG y axis grows downward, so the minimum maps to the plot bottom. With a range of 0 to
    /// 100 and a height of 244, the value 50 maps to 18 + 244 - 122 = 140. Values outside the range
    /// fall outside the plot.
    /// </summary>
    private double ValueY(decimal value) => MarginTop + PlotHeight - PlotHeight * (double)((value - MinimumValue) / ValueRange);
    /// <summary>
    /// Points span the full width from edge to edge. Five labels sit 786 / 4 = 196.5 apart, and a
    /// single label sits at the left edge.
    /// </summary>
    private double LineX(int index) => MarginLeft + (ChartData.Labels.Count == 1 ? 0 : PlotWidth * index / Math.Max(1, ChartData.Labels.Count - 1));
    /// <summary>
    /// Bar labels are centered in equal slots. With 3 labels, each slot is 262 wide and the first
    /// center is 56 + 131 = 187.
    /// </summary>
    private double LabelX(int index) => ChartType is "line" or "area" ? LineX(index) : MarginLeft + PlotWidth * index / Math.Max(1, ChartData.Labels.Count) + PlotWidth / Math.Max(1, ChartData.Labels.Count) / 2;
    private string LinePoints(ChartSeriesData series) => string.Join(' ', series.Values.Select((value, index) => Number(LineX(index)) + "," + Number(ValueY(value))));
    /// <summary>
    /// Closes the line down to the bottom-right and bottom-left corners of the plot, forming a
    /// fillable polygon.
    /// </summary>
    private string AreaPoints(ChartSeriesData series) => $"{LinePoints(series)} {Number(MarginLeft + PlotWidth)},{Number(PlotBottom)} {Number(MarginLeft)},{Number(PlotBottom)}";

    private BarGeometry GroupedBar(int index, int seriesIndex, decimal value)
    {
        // Each category slot gets an equal share of the plot width. A single series uses 55% of
        // the slot, at least 18 units, centered.
        var category = PlotWidth / Math.Max(1, ChartData.Labels.Count);
        if (ChartData.Series.Count == 1)
        {
            var width = Math.Max(18, category * .55);
            var y = ValueY(value);
            return new(MarginLeft + category * index + (category - width) / 2, y, width, Math.Max(0, PlotBottom - y));
        }
        // Several series share 72% of the slot with 6-unit gaps. With 3 labels and 2 series, the
        // block is 188.64 and each bar is (188.64 - 6) / 2 = 91.32 wide, never below 10.
        var block = category * .72;
        var barWidth = Math.Max(10, (block - 6 * Math.Max(0, ChartData.Series.Count - 1)) / ChartData.Series.Count);
        var x = MarginLeft + category * index + (category - block) / 2 + (barWidth + 6) * seriesIndex;
        var top = ValueY(value);
        return new(x, top, barWidth, Math.Max(0, PlotBottom - top));
    }

    /// <summary>
    /// The segment spans from the running stackBase supplied by the caller to stackBase + value.
    /// Min and Abs keep the height positive for negative values.
    /// </summary>
    private BarGeometry StackedBar(int index, decimal value, decimal stackBase)
    {
        var category = PlotWidth / Math.Max(1, ChartData.Labels.Count);
        var width = Math.Max(18, category * .60);
        var y1 = ValueY(stackBase + value);
        var y2 = ValueY(stackBase);
        return new(MarginLeft + category * index + (category - width) / 2, Math.Min(y1, y2), width, Math.Abs(y2 - y1));
    }

    private string ConicGradient
    {
        get
        {
            // Only positive values count toward the total. Negative values become zero-width
            // slices, and the result is "none" when nothing is positive.
            var total = PrimarySeries.Values.Where(value => value > 0).Sum();
            if (total <= 0) return "none";
            var current = 0M; var segments = new List<string>();
            for (var index = 0; index < PrimarySeries.Values.Count; index++)
            {
                // Cumulative percentage stops. For example, 30 and 10 give "c0 0% 75%" and "c1 75%
                // 100%".
                var next = current + Math.Max(0, PrimarySeries.Values[index]) / total * 100M;
                segments.Add($"{PrimarySeries.PointColor(index)} {DecimalNumber(current)}% {DecimalNumber(next)}%");
                current = next;
            }
            return "conic-gradient(" + string.Join(',', segments) + ")";
        }
    }

    private IReadOnlyList<LegendItem> LegendItems
    {
        get
        {
            // Circular or single-series charts list one entry per label, with the value and,
            // optionally, its share of the positive total. Multi-series charts list one entry per
            // series, without values.
            if (IsCircular || ChartData.Series.Count == 1)
            {
                var total = PrimarySeries.Values.Where(value => value > 0).Sum();
                return ChartData.Labels.Select((label, index) => new LegendItem(
                    label,
                    PrimarySeries.PointColor(index),
                    TooltipText(PrimarySeries.Name, label, PrimarySeries.Values[index]),
                    MostrarValores ? MostrarPercentuais ? FormatNumber(PrimarySeries.Values[index]) + " · " + FormatPercentage(PrimarySeries.Values[index], total) : FormatNumber(PrimarySeries.Values[index]) : null)).ToList();
            }
            return ChartData.Series.Select(series => new LegendItem(series.Name, series.Color, series.Name, null)).ToList();
        }
    }

    private string TooltipText(string series, string label, decimal value)
        => string.IsNullOrWhiteSpace(series) ? label + ": " + FormatNumber(value) : $"{series} - {label}: {FormatNumber(value)}";
    /// <summary>
    /// The "N" format uses CasasDecimais clamped to the range 0 to 8, in the localizer culture,
    /// wrapped by the optional prefix and suffix.
    /// </summary>
    private string FormatNumber(decimal value) => PrefixoValor + value.ToString("N" + Math.Clamp(CasasDecimais, 0, 8), Localizer.Culture) + SufixoValor;
    /// <summary>
    /// For example, 30 of a total of 40 gives 75.0 with the culture's decimal separator, and a
    /// non-positive total gives "0%".
    /// </summary>
    private string FormatPercentage(decimal value, decimal total) => total <= 0 ? "0%" : (value / total * 100M).ToString("N1", Localizer.Culture) + "%";
    /// <summary>
    /// Always uses a dot decimal separator and at most two decimals, as SVG and CSS values require
    /// regardless of culture.
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    private static string DecimalNumber(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Every non-alphanumeric character becomes "_", and leading and trailing underscores are
    /// trimmed.
    /// </summary>
    private static string SafeToken(string value) => new string(value.Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray()).Trim('_');
    private static readonly string[] DefaultColors = ["#0d6efd", "#198754", "#fd7e14", "#6f42c1", "#dc3545", "#20c997", "#0dcaf0", "#ffc107"];

    /// <summary>
    /// The lists are mutable. BuildData pads and reorders them in place before the set is cached.
    /// </summary>
    private sealed record ChartDataSet(List<string> Labels, List<ChartSeriesData> Series)
    {
        public static ChartDataSet Empty { get; } = new(new(), new());
    }

    private sealed record ChartDataPoint(string Category, decimal Value, string SeriesName, string Color);
    private sealed record DateLabel(int Index, string Label, DateTime Date);
    private sealed record LegendItem(string Text, string Color, string Tooltip, string? Value);

    private readonly record struct BarGeometry(double X, double Y, double Width, double Height);

    private sealed record ChartSeriesData(string Name, List<decimal> Values, string Color, List<string> PointColors)
    {
        public static ChartSeriesData Empty { get; } = new(string.Empty, new(), "#0d6efd", ["#0d6efd"]);
        /// <summary>
        /// Indexes wrap around, so one color serves every point, and a short color list repeats
        /// cyclically.
        /// </summary>
        public string PointColor(int index) => PointColors.Count == 0 ? Color : PointColors[index % PointColors.Count];
    }
}
