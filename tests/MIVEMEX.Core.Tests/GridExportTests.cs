/*
 * Exports FSGrid<Pessoa> as CSV, XLSX and PDF and reads each file back the way a reader of that
 * format would. The constructor stubs the MIVEMEX_Core.download call, whose arguments are the file
 * name, the media type and the base64 bytes. Download decodes that single call, and ReadBack turns
 * the bytes into rows of cell texts. The tests cover export scope over in-memory items and a
 * provider, parents with their detail rows, each exporter's handling of awkward values, and
 * FSGridDetailExport.CollectAsync called directly.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Grid;

namespace MIVEMEX.Core.Tests;

/// <summary>Grid export as a host renders it: the file handed to the download script, read back as its reader would.</summary>
public class GridExportTests : HostContext
{
    public GridExportTests() => JSInterop.SetupVoid("MIVEMEX_Core.download", _ => true);

    /// <summary>The rows of an exported file, cell texts per row, as CSV, XLSX and PDF readers see them.</summary>
    internal static string[][] ReadBack(string format, byte[] bytes) => format switch
    {
        "CSV" => Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF').Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => Regex.Matches(line, "\"((?:[^\"]|\"\")*)\"").Select(m => m.Groups[1].Value.Replace("\"\"", "\"")).ToArray()).ToArray(),
        "XLSX" => ReadSheet(bytes),
        _ => Regex.Matches(Encoding.Latin1.GetString(bytes), @"\(((?:\\.|[^\\)])*)\) Tj")
            .Select(m => Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1").Split(" | ")).ToArray(),
    };

    /// <summary>
    /// Loads the package parts a workbook needs, so a missing or malformed part throws, then reads
    /// the first sheet. Each cell's text is the concatenation of its t elements.
    /// </summary>
    private static string[][] ReadSheet(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes));
        // These documents are loaded only to prove that each part exists and parses, and are then
        // discarded.
        foreach (var part in new[] { "[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "xl/styles.xml" })
            XDocument.Load(zip.GetEntry(part)!.Open());
        XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        return sheet.Descendants(x + "row").Select(row =>
        {
            var cells = new List<string>();
            foreach (var cell in row.Elements(x + "c"))
            {
                // The column letters are read in base 26: C gives 3, so index 2; AA gives 1×26+1 =
                // 27, so index 26. The gap before a cell is filled with empty strings so that list
                // positions match columns.
                var column = Regex.Match((string)cell.Attribute("r")!, "^[A-Z]+").Value.Aggregate(0, (n, c) => n * 26 + c - 'A' + 1) - 1;
                while (cells.Count < column) cells.Add("");
                cells.Add(string.Concat(cell.Descendants(x + "t").Select(t => t.Value)));
            }
            return cells.ToArray();
        }).ToArray();
    }

    private (string File, string Type, byte[] Bytes) Download()
    {
        // Single fails the test if the grid triggered more than one download.
        var arguments = JSInterop.Invocations["MIVEMEX_Core.download"].Single().Arguments;
        return ((string)arguments[0]!, (string)arguments[1]!, Convert.FromBase64String((string)arguments[2]!));
    }

    private void Export(IRenderedComponent<FSGrid<Pessoa>> cut, string format)
    {
        cut.Find(".dropdown .dropdown-toggle").Click();
        // Opens the export dropdown and picks the item labelled with the format, except XLSX,
        // which has its own menu label.
        cut.FindAll(".dropdown-menu .dropdown-item").Single(e => e.TextContent.Trim() == (format == "XLSX" ? "Excel" : format)).Click();
        // Export runs asynchronously, so the test waits for the download call.
        cut.WaitForAssertion(() => Assert.Single(JSInterop.Invocations["MIVEMEX_Core.download"]));
    }

    /// <summary>
    /// With one row per page and an export batch size of 1, Filtered and All must fetch past the
    /// visible page. Searching Recife leaves one visible row. CurrentPage exports that row,
    /// Filtered the two Recife rows, and All all three.
    /// </summary>
    [Theory]
    [InlineData("CSV", FSGridExportScope.CurrentPage, false, "Ana")]
    [InlineData("XLSX", FSGridExportScope.Filtered, true, "Ana,Carla")]
    [InlineData("PDF", FSGridExportScope.All, true, "Ana,Bruno,Carla")]
    [InlineData("XLSX", FSGridExportScope.CurrentPage, true, "Ana")]
    [InlineData("PDF", FSGridExportScope.Filtered, false, "Ana,Carla")]
    [InlineData("CSV", FSGridExportScope.All, false, "Ana,Bruno,Carla")]
    public void Exports_the_current_page_the_filtered_set_or_all_as_a_file_that_opens(string format, FSGridExportScope scope, bool provider, string expected)
    {
        var people = GridTests.People();
        var columns = GridTests.Columns();
        var cut = Render<FSGrid<Pessoa>>(p =>
        {
            p.Add(x => x.Colunas, columns).Add(x => x.KeySelector, x => x.Id).Add(x => x.Culture, CultureInfo.InvariantCulture)
             .Add(x => x.ItensPorPagina, 1).Add(x => x.HabilitarExportacao, true)
             .Add(x => x.EscopoExportacao, scope).Add(x => x.TamanhoLoteExportacao, 1).Add(x => x.NomeArquivoExportacao, "pessoas.csv");
            if (provider) p.Add(x => x.Provider, new PessoaProvider(people, columns)); else p.Add(x => x.Itens, people);
        });
        cut.Find("input[data-fs-focus=search]").Input("Recife");
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody .fs-grid-visual-value[data-field=Nome]")));

        Export(cut, format);

        var (file, type, bytes) = Download();
        var rows = ReadBack(format, bytes);
        Assert.Equal(["Nome", "Cidade", "Saldo", "Data"], rows[0]);
        Assert.Equal(expected.Split(','), rows.Skip(1).Select(row => row[0]));
        // Under the invariant culture, every format writes Saldo as 10.5 and the date as
        // yyyy-MM-dd.
        Assert.Equal(["Ana", "Recife", "10.5", "2024-01-10"], rows[1]);
        Assert.Equal((format.ToLowerInvariant(), format switch
        {
            "CSV" => "text/csv;charset=utf-8",
            "PDF" => "application/pdf",
            _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        }), (Path.GetExtension(file).TrimStart('.'), type));
        // The first bytes are compared with a fixed signature for each format: 3 bytes for CSV, 5
        // for PDF and 4 for XLSX.
        Assert.Equal(format switch { "CSV" => "EFBBBF", "PDF" => "255044462D", _ => "504B0304" },
            Convert.ToHexString(bytes[..(format == "PDF" ? 5 : format == "CSV" ? 3 : 4)]));
    }

    /// <summary>
    /// Detail columns read from each detail row's Values. Pedido is not a column, but it links each
    /// detail to a parent's Id.
    /// </summary>
    private static readonly FSGridColumn<FSGridDetailRow>[] DetailColumns =
    [
        new() { Name = "Item", Title = "Item", Value = row => row.Values["Item"] },
        new() { Name = "Qtd", Title = "Qtd", Value = row => row.Values["Qtd"] },
    ];

    private static FSGridDetailRow Detail(string key, string parent, string item, int qtd) =>
        new(key, new Dictionary<string, object?> { ["Pedido"] = parent, ["Item"] = item, ["Qtd"] = qtd });

    /// <summary>
    /// Two details sit under parent 1 and one under parent 2; parent 3 has none.
    /// </summary>
    private static readonly FSGridDetailRow[] Details = [Detail("a", "1", "Lápis", 2), Detail("b", "1", "Borracha", 1), Detail("c", "2", "Régua", 5)];

    /// <summary>
    /// Trims each cell, joins cells with | and rows with /, so one string shows a whole file's
    /// layout.
    /// </summary>
    private static string Joined(string[][] rows) => string.Join("/", rows.Select(row => string.Join("|", row.Select(cell => cell.Trim()))));

    /// <summary>
    /// XLSX puts each detail on its own row below the parent, with four empty parent cells. PDF
    /// writes a detail header only for a parent that has details, and a blank row after every
    /// parent. CSV repeats the parent on each detail row and gives a parent with no details two
    /// empty detail cells.
    /// </summary>
    [Theory]
    [InlineData("XLSX", "Nome|Cidade|Saldo|Data|Item|Qtd/Ana|Recife|10.5|2024-01-10/||||Lápis|2/||||Borracha|1/Bruno|Natal|3|2024-01-20/||||Régua|5/Carla|Recife|7|2024-02-05")]
    [InlineData("PDF", "Nome|Cidade|Saldo|Data/Ana|Recife|10.5|2024-01-10/Item|Qtd/Lápis|2/Borracha|1//Bruno|Natal|3|2024-01-20/Item|Qtd/Régua|5//Carla|Recife|7|2024-02-05/")]
    [InlineData("CSV", "Nome|Cidade|Saldo|Data|Item|Qtd/Ana|Recife|10.5|2024-01-10|Lápis|2/Ana|Recife|10.5|2024-01-10|Borracha|1/Bruno|Natal|3|2024-01-20|Régua|5/Carla|Recife|7|2024-02-05||")]
    public void Exports_each_parent_with_its_detail_rows(string format, string expected)
    {
        var cut = Render<FSGrid<Pessoa>>(p => p.Add(x => x.Colunas, GridTests.Columns()).Add(x => x.KeySelector, x => x.Id)
            .Add(x => x.Itens, GridTests.People()).Add(x => x.Culture, CultureInfo.InvariantCulture).Add(x => x.HabilitarExportacao, true)
            .Add(x => x.HabilitarDetailRow, true).Add(x => x.DetailItems, DetailColumns).Add(x => x.DetailRowChavePai, "Pedido").Add(x => x.DetailRows, Details));

        Export(cut, format);

        Assert.Equal(expected, Joined(ReadBack(format, Download().Bytes)));
    }

    [Theory]
    [InlineData("CSV", "=1+2", "'=1+2")]
    [InlineData("CSV", "-5", "-5")]
    [InlineData("CSV", "diz \"oi\"; <b>já</b>", "diz \"oi\"; já")]
    [InlineData("XLSX", "=1+2", "=1+2")]
    [InlineData("XLSX", "a &lt; b & <i>c</i>\u0001", "a < b & c")]
    [InlineData("PDF", "(a) \\ <b>b</b>", "(a) \\ b")]
    public void Each_exporter_writes_a_value_its_reader_gets_back(string format, string value, string expected)
    {
        FSGridColumn<string>[] columns = [new() { Name = "v", Title = "Valor", Value = v => v }];
        var bytes = format switch
        {
            "CSV" => FSGridCsvExporter.Export([value], columns),
            "XLSX" => FSGridXlsxExporter.Export([value], columns),
            _ => FSGridPdfExporter.Export([value], columns),
        };
        Assert.Equal([["Valor"], [expected]], ReadBack(format, bytes));
    }

    /// <summary>
    /// Returns only the rows whose Pedido equals the requested parent key.
    /// </summary>
    private sealed class DetailSource(params FSGridDetailRow[] rows) : IFSGridDetailProvider<Pessoa>
    {
        public Task<FSGridDetailResult> QueryDetailsAsync(FSGridDetailQuery<Pessoa> query, CancellationToken cancellationToken) =>
            Task.FromResult(new FSGridDetailResult(rows.Where(row => Equals(row.Values["Pedido"], query.ParentKey)).ToArray()));
    }

    [Theory]
    [InlineData("local", null)]
    [InlineData("provider", null)]
    [InlineData("no parent column", typeof(ArgumentException))]
    [InlineData("duplicate key", typeof(ArgumentException))]
    [InlineData("over the limit", typeof(InvalidDataException))]
    public async Task Detail_export_groups_details_under_their_parent_and_refuses_bad_detail_data(string @case, Type? error)
    {
        // Adds a second detail with key a, which must be refused as a duplicate.
        var rows = @case == "duplicate key" ? [.. Details, Detail("a", "1", "Cola", 1)] : Details;
        // An empty parent-key column name must give ArgumentException. A limit of 100 passes,
        // while a limit of 3 is expected to give InvalidDataException.
        var collect = () => FSGridDetailExport.CollectAsync(GridTests.People(), GridTests.Columns(), DetailColumns, p => p.Id,
            @case == "no parent column" ? "" : "Pedido", rows, @case == "provider" ? new DetailSource(rows) : null,
            CultureInfo.InvariantCulture, null, @case == "over the limit" ? 3 : 100);
        if (error is not null)
        {
            await Assert.ThrowsAsync(error, collect);
            return;
        }
        var data = await collect();
        // Groups pair each parent with its details. Rows flatten these to one row per detail, or
        // one row for a parent with none, and that row gets empty strings in both detail cells.
        Assert.Equal(4, data.ParentColumnCount);
        Assert.Equal(["Ana|Lápis,Borracha", "Bruno|Régua", "Carla|"], data.Groups.Select(g => g.Parent[0] + "|" + string.Join(",", g.Details.Select(d => d[0]))));
        Assert.Equal(["Ana", "Ana", "Bruno", "Carla"], data.Rows.Select(row => row[0]));
        Assert.Equal(["", ""], data.Rows[^1].Skip(4));
    }

    /// <summary>
    /// A hidden detail column is dropped from the export unless a visible Upload column names it in
    /// UploadColunaTexto. In that case it is kept right after that column, while Oculta stays out.
    /// </summary>
    [Fact]
    public async Task Detail_export_keeps_a_hidden_column_that_a_visible_upload_column_names_as_its_text()
    {
        FSGridColumn<FSGridDetailRow>[] columns =
        [
            new() { Name = "Arquivo", Title = "Arquivo", Value = row => row.Values["Item"], UploadColunaTexto = "Nome" },
            new() { Name = "Nome", Title = "Nome do arquivo", Value = row => row.Values["Qtd"], Visible = false },
            new() { Name = "Oculta", Title = "Oculta", Value = row => "x", Visible = false },
        ];
        var data = await FSGridDetailExport.CollectAsync(GridTests.People().Take(1), GridTests.Columns(), columns, p => p.Id, "Pedido", Details, null);
        Assert.Equal(["Nome", "Cidade", "Saldo", "Data", "Arquivo", "Nome do arquivo"], data.Columns.Select(c => c.Title));
    }
}
