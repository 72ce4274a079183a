using System.Globalization;
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Grid;

namespace MIVEMEX.Core.Tests;

public sealed class Pessoa
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Cidade { get; set; } = "";
    public decimal Saldo { get; set; }
    public DateTime Data { get; set; }
}

/// <summary>A caller's data provider: it answers each query over its own records, as a server would.</summary>
public sealed class PessoaProvider(IReadOnlyList<Pessoa> items, IReadOnlyList<FSGridColumn<Pessoa>> columns) : IFSGridDataProvider<Pessoa>, IFSGridFacetProvider<Pessoa>
{
    public List<FSGridQuery> Queries { get; } = [];
    public int FacetQueries { get; private set; }
    public Task<FSGridResult<Pessoa>> QueryAsync(FSGridQuery query, CancellationToken cancellationToken)
    {
        Queries.Add(query);
        return Task.FromResult(FSGridQueryProcessor.Apply(items, query, columns, CultureInfo.InvariantCulture));
    }
    public Task<FSGridFacetResult> QueryFacetsAsync(FSGridFacetQuery query, CancellationToken cancellationToken)
    {
        FacetQueries++;
        return Task.FromResult(FSGridFacets.Build(items, columns, query, CultureInfo.InvariantCulture));
    }
}

/// <summary>The grid's jobs as a host renders it, each over in-memory Itens and over a caller's provider.</summary>
public class GridTests : HostContext
{
    internal static List<Pessoa> People() =>
    [
        new() { Id = "1", Nome = "Ana", Cidade = "Recife", Saldo = 10.5m, Data = new(2024, 1, 10, 9, 30, 0) },
        new() { Id = "2", Nome = "Bruno", Cidade = "Natal", Saldo = 3m, Data = new(2024, 1, 20, 18, 0, 0) },
        new() { Id = "3", Nome = "Carla", Cidade = "Recife", Saldo = 7m, Data = new(2024, 2, 5) },
    ];

    internal static FSGridColumn<Pessoa>[] Columns() =>
    [
        new() { Name = "Nome", Title = "Nome", Value = p => p.Nome, SetValue = (p, v) => p.Nome = v as string ?? "", Required = true, MaxLength = 20 },
        new() { Name = "Cidade", Title = "Cidade", Value = p => p.Cidade, SetValue = (p, v) => p.Cidade = v as string ?? "", FieldType = FSGridFieldType.Select, Options = ["Natal", "Recife"] },
        new() { Name = "Saldo", Title = "Saldo", Value = p => p.Saldo, SetValue = (p, v) => p.Saldo = v as decimal? ?? 0, FieldType = FSGridFieldType.Decimal },
        new() { Name = "Data", Title = "Data", Value = p => p.Data, Format = "yyyy-MM-dd", FieldType = FSGridFieldType.Date, FilterKind = FSGridFilterKind.Date },
    ];

    public GridTests() => JSInterop.Setup<bool>("MIVEMEX_Core.gridValidateEditor", _ => true).SetResult(true);

    private IRenderedComponent<FSGrid<Pessoa>> Grid(bool provider, Action<ComponentParameterCollectionBuilder<FSGrid<Pessoa>>>? extra = null,
        List<Pessoa>? items = null, FSGridColumn<Pessoa>[]? columns = null)
    {
        items ??= People();
        columns ??= Columns();
        return Render<FSGrid<Pessoa>>(p =>
        {
            p.Add(x => x.Colunas, columns).Add(x => x.KeySelector, x => x.Id).Add(x => x.Culture, CultureInfo.InvariantCulture);
            if (provider) p.Add(x => x.Provider, new PessoaProvider(items, columns)).Add(x => x.FacetProvider, new PessoaProvider(items, columns));
            else p.Add(x => x.Itens, items);
            extra?.Invoke(p);
        });
    }

    private static string[] Names(IRenderedComponent<FSGrid<Pessoa>> cut) =>
        cut.FindAll("tbody .fs-grid-visual-value[data-field=Nome]").Select(e => e.TextContent.Trim()).ToArray();

    [Theory, InlineData(false), InlineData(true)]
    public void Pages_through_the_records_and_changes_the_page_size(bool provider)
    {
        var cut = Grid(provider, p => p.Add(x => x.ItensPorPagina, 2).Add(x => x.HabilitarSelecaoItensPorPagina, true));
        Assert.Equal(["Ana", "Bruno"], Names(cut));
        cut.Find("[data-fs-focus=next]").Click();
        Assert.Equal(["Carla"], Names(cut));
        Assert.Contains("Página 2 de 2 (3 itens)", cut.Find(".fs-grid-page-summary").TextContent);
        cut.Find("select.fs-grid-page-size").Change("10");
        Assert.Equal(["Ana", "Bruno", "Carla"], Names(cut));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Toolbar_search_and_sorting_narrow_and_order_the_rows(bool provider)
    {
        var cut = Grid(provider);
        cut.Find("input[data-fs-focus=search]").Input("recife");
        Assert.Equal(["Ana", "Carla"], Names(cut));
        cut.Find("th[data-column=Nome] button").Click();
        cut.Find("th[data-column=Nome] button").Click();
        Assert.Equal(["Carla", "Ana"], Names(cut));
        Assert.Equal("descending", cut.Find("th[data-column=Nome]").GetAttribute("aria-sort"));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Column_filters_by_text_date_range_and_value_checklist(bool provider)
    {
        var cut = Grid(provider, p => p.Add(x => x.HabilitarFiltrosColuna, true));
        cut.Find(".fs-grid-toggle-filters").Click();

        cut.Find("[data-column=Nome] input.fs-grid-column-filter").Input("r");
        Assert.Equal(["Bruno", "Carla"], Names(cut));
        cut.Find("[data-column=Nome] input.fs-grid-column-filter").Input("");

        var range = cut.FindAll("[data-column=Data] input.fs-grid-date-range-filter");
        range[0].Change("2024-01-10");
        cut.FindAll("[data-column=Data] input.fs-grid-date-range-filter")[1].Change("2024-01-20");
        Assert.Equal(["Ana", "Bruno"], Names(cut));
        Assert.Equal("2024-01-20", cut.FindAll("[data-column=Data] input.fs-grid-date-range-filter")[1].GetAttribute("value"));
        cut.FindAll("[data-column=Data] input.fs-grid-date-range-filter")[1].Change("");

        var natal = cut.FindAll(".fs-grid-filter-wrap[data-column=Cidade] label.dropdown-item").Single(label => label.TextContent.Contains("Natal"));
        natal.QuerySelector("input")!.Change(true);
        Assert.Equal(["Bruno"], Names(cut));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Toolbar_option_filter_shows_facet_counts_and_filters(bool provider)
    {
        var columns = Columns();
        columns[1] = new() { Name = "Cidade", Title = "Cidade", Value = p => p.Cidade, ToolbarOptionFilter = true, ToolbarOptionCount = true };
        var cut = Grid(provider, columns: columns);
        var buttons = cut.FindAll(".fs-grid-toolbar-filter-group[data-column=Cidade] button");
        Assert.Equal(["Todos3", "Natal1", "Recife2"], buttons.Select(b => b.TextContent.Replace(" ", "")).ToArray());
        cut.Find("button[data-column=Cidade][data-value=Recife]").Click();
        Assert.Equal(["Ana", "Carla"], Names(cut));
        Assert.Equal("true", cut.Find("button[data-column=Cidade][data-value=Recife]").GetAttribute("aria-pressed"));
    }

    [Fact]
    public void A_provider_without_facets_reports_the_options_unavailable()
    {
        var items = People();
        var columns = Columns();
        var cut = Render<FSGrid<Pessoa>>(p => p.Add(x => x.Colunas, columns).Add(x => x.KeySelector, x => x.Id)
            .Add(x => x.Provider, new OnlyData(items, columns)).Add(x => x.HabilitarFiltrosColuna, true));
        Assert.Contains("Opções de filtro indisponíveis", cut.Find(".fs-grid-facet-error").TextContent);
    }

    private sealed class OnlyData(IReadOnlyList<Pessoa> items, IReadOnlyList<FSGridColumn<Pessoa>> columns) : IFSGridDataProvider<Pessoa>
    {
        public Task<FSGridResult<Pessoa>> QueryAsync(FSGridQuery query, CancellationToken cancellationToken) =>
            Task.FromResult(FSGridQueryProcessor.Apply(items, query, columns));
    }
}
