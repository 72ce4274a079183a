/*
 * Renders FSGrid through bUnit and drives it as a user would, by clicking, typing, changing
 * selects and raising drag events, then reads names, headers and attributes back from the markup.
 * Most theories run twice, once over the in-memory Itens list and once over PessoaProvider, which
 * answers each FSGridQuery with FSGridQueryProcessor.Apply over the same records, so both paths
 * must yield the same rows. People and Columns are the shared three-record, four-column fixture
 * that the layout and detail classes also build on. GridCellTests covers how single cells render
 * enum, coded, checklist and template values.
 */
using System.Globalization;
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Grid;

namespace MIVEMEX.Core.Tests;

public sealed class Pessoa
{
    /// <summary>
    /// Every grid here passes x =&gt; x.Id as KeySelector, and the detail tests match parent keys
    /// such as "1" against this value.
    /// </summary>
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Cidade { get; set; } = "";
    public decimal Saldo { get; set; }
    /// <summary>
    /// Two records carry a time of day. Bruno at 18:00 on 2024-01-20 still passes a range ending
    /// 2024-01-20, so the range end covers that whole day.
    /// </summary>
    public DateTime Data { get; set; }
}

/// <summary>A caller's data provider: it answers each query over its own records, as a server would.</summary>
public sealed class PessoaProvider(IReadOnlyList<Pessoa> items, IReadOnlyList<FSGridColumn<Pessoa>> columns) : IFSGridDataProvider<Pessoa>, IFSGridFacetProvider<Pessoa>
{
    /// <summary>
    /// Holds every query received, in arrival order.
    /// </summary>
    public List<FSGridQuery> Queries { get; } = [];
    /// <summary>
    /// Counts facet requests separately from data queries.
    /// </summary>
    public int FacetQueries { get; private set; }
    /// <summary>
    /// Logs the query, then filters, sorts and pages the full record list with the invariant
    /// culture, matching the Culture parameter the grid helpers pass.
    /// </summary>
    public Task<FSGridResult<Pessoa>> QueryAsync(FSGridQuery query, CancellationToken cancellationToken)
    {
        Queries.Add(query);
        return Task.FromResult(FSGridQueryProcessor.Apply(items, query, columns, CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Facets are built from all records plus the query, giving the counts that the toolbar option
    /// filter shows.
    /// </summary>
    public Task<FSGridFacetResult> QueryFacetsAsync(FSGridFacetQuery query, CancellationToken cancellationToken)
    {
        FacetQueries++;
        return Task.FromResult(FSGridFacets.Build(items, columns, query, CultureInfo.InvariantCulture));
    }
}

/// <summary>The grid's jobs as a host renders it, each over in-memory Itens and over a caller's provider.</summary>
public class GridTests : HostContext
{
    /// <summary>
    /// Two records are in Recife and one in Natal, which gives the facet counts Natal 1, Recife 2,
    /// total 3. The names are already in alphabetical order, so unsorted output reads Ana, Bruno,
    /// Carla.
    /// </summary>
    internal static List<Pessoa> People() =>
    [
        new() { Id = "1", Nome = "Ana", Cidade = "Recife", Saldo = 10.5m, Data = new(2024, 1, 10, 9, 30, 0) },
        new() { Id = "2", Nome = "Bruno", Cidade = "Natal", Saldo = 3m, Data = new(2024, 1, 20, 18, 0, 0) },
        new() { Id = "3", Nome = "Carla", Cidade = "Recife", Saldo = 7m, Data = new(2024, 2, 5) },
    ];

    /// <summary>
    /// Nome is a required text column capped at 20 characters, Cidade a select limited to its two
    /// options, Saldo a decimal, and Data a date filter column formatted yyyy-MM-dd with no
    /// SetValue. In the setters, v as string ?? "" stores an empty string for null or non-string
    /// input, and v as decimal? ?? 0 stores 0.
    /// </summary>
    internal static FSGridColumn<Pessoa>[] Columns() =>
    [
        new() { Name = "Nome", Title = "Nome", Value = p => p.Nome, SetValue = (p, v) => p.Nome = v as string ?? "", Required = true, MaxLength = 20 },
        new() { Name = "Cidade", Title = "Cidade", Value = p => p.Cidade, SetValue = (p, v) => p.Cidade = v as string ?? "", FieldType = FSGridFieldType.Select, Options = ["Natal", "Recife"] },
        new() { Name = "Saldo", Title = "Saldo", Value = p => p.Saldo, SetValue = (p, v) => p.Saldo = v as decimal? ?? 0, FieldType = FSGridFieldType.Decimal },
        new() { Name = "Data", Title = "Data", Value = p => p.Data, Format = "yyyy-MM-dd", FieldType = FSGridFieldType.Date, FilterKind = FSGridFilterKind.Date },
    ];

    /// <summary>
    /// Any call to gridValidateEditor, whatever its arguments, returns true, so editor validation
    /// passes in every test of this class.
    /// </summary>
    public GridTests() => JSInterop.Setup<bool>("MIVEMEX_Core.gridValidateEditor", _ => true).SetResult(true);

    /// <summary>
    /// Defaults to a fresh People list and Columns array on each call, so no test sees edits made
    /// by another. extra runs last, so a test can add parameters on top of the defaults.
    /// </summary>
    private IRenderedComponent<FSGrid<Pessoa>> Grid(bool provider, Action<ComponentParameterCollectionBuilder<FSGrid<Pessoa>>>? extra = null,
        List<Pessoa>? items = null, FSGridColumn<Pessoa>[]? columns = null)
    {
        items ??= People();
        columns ??= Columns();
        return Render<FSGrid<Pessoa>>(p =>
        {
            p.Add(x => x.Colunas, columns).Add(x => x.KeySelector, x => x.Id).Add(x => x.Culture, CultureInfo.InvariantCulture);
            // Two separate PessoaProvider instances are passed, so data queries and facet queries
            // are counted on different objects.
            if (provider) p.Add(x => x.Provider, new PessoaProvider(items, columns)).Add(x => x.FacetProvider, new PessoaProvider(items, columns));
            else p.Add(x => x.Itens, items);
            extra?.Invoke(p);
        });
    }

    /// <summary>
    /// Reads the Nome value of each body row in rendered order; this is how every assertion
    /// observes paging, filtering and sorting.
    /// </summary>
    private static string[] Names(IRenderedComponent<FSGrid<Pessoa>> cut) =>
        cut.FindAll("tbody .fs-grid-visual-value[data-field=Nome]").Select(e => e.TextContent.Trim()).ToArray();

    [Theory, InlineData(false), InlineData(true)]
    public void Pages_through_the_records_and_changes_the_page_size(bool provider)
    {
        // Three records at two per page gives two pages: Ana and Bruno on page 1, Carla alone on
        // page 2.
        var cut = Grid(provider, p => p.Add(x => x.ItensPorPagina, 2).Add(x => x.HabilitarSelecaoItensPorPagina, true));
        Assert.Equal(["Ana", "Bruno"], Names(cut));
        cut.Find("[data-fs-focus=next]").Click();
        Assert.Equal(["Carla"], Names(cut));
        Assert.Contains("Página 2 de 2 (3 itens)", cut.Find(".fs-grid-page-summary").TextContent);
        // A page size of 10 holds all three records on one page.
        cut.Find("select.fs-grid-page-size").Change("10");
        Assert.Equal(["Ana", "Bruno", "Carla"], Names(cut));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Toolbar_search_and_sorting_narrow_and_order_the_rows(bool provider)
    {
        var cut = Grid(provider);
        // The lowercase "recife" still matches the city Recife, so Ana and Carla stay and Bruno
        // drops out.
        cut.Find("input[data-fs-focus=search]").Input("recife");
        Assert.Equal(["Ana", "Carla"], Names(cut));
        // The first click sorts Nome ascending and the second turns it descending, so Carla comes
        // before Ana and aria-sort reports descending.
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

        // "r" matches Bruno and Carla but not Ana.
        cut.Find("[data-column=Nome] input.fs-grid-column-filter").Input("r");
        Assert.Equal(["Bruno", "Carla"], Names(cut));
        // The text filter is cleared so that it does not combine with the date filters that
        // follow.
        cut.Find("[data-column=Nome] input.fs-grid-column-filter").Input("");

        var range = cut.FindAll("[data-column=Data] input.fs-grid-date-range-filter");
        range[0].Change("2024-01-10");
        cut.FindAll("[data-column=Data] input.fs-grid-date-range-filter")[1].Change("2024-01-20");
        // The range 2024-01-10 to 2024-01-20 keeps Ana (10 Jan, 09:30) and Bruno (20 Jan, 18:00)
        // and drops Carla (5 Feb). The end input keeps the typed date as its value.
        Assert.Equal(["Ana", "Bruno"], Names(cut));
        Assert.Equal("2024-01-20", cut.FindAll("[data-column=Data] input.fs-grid-date-range-filter")[1].GetAttribute("value"));
        // Only the end bound is cleared, so the start bound of 2024-01-10 still applies to the
        // checklist step below.
        cut.FindAll("[data-column=Data] input.fs-grid-date-range-filter")[1].Change("");

        // Checking Natal in the Cidade value checklist, with the start date still set, leaves only
        // Bruno.
        var natal = cut.FindAll(".fs-grid-filter-wrap[data-column=Cidade] label.dropdown-item").Single(label => label.TextContent.Contains("Natal"));
        natal.QuerySelector("input")!.Change(true);
        Assert.Equal(["Bruno"], Names(cut));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Toolbar_option_filter_shows_facet_counts_and_filters(bool provider)
    {
        var columns = Columns();
        // The replacement Cidade column has no FieldType or Options, only the toolbar option
        // filter with counts, so the buttons must come from the values in the data.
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
        // The provider below offers data but no facets, and no FacetProvider is passed. With
        // column filters enabled, the grid shows a facet error instead of option lists.
        var items = People();
        var columns = Columns();
        var cut = Render<FSGrid<Pessoa>>(p => p.Add(x => x.Colunas, columns).Add(x => x.KeySelector, x => x.Id)
            .Add(x => x.Provider, new OnlyData(items, columns)).Add(x => x.HabilitarFiltrosColuna, true));
        Assert.Contains("Opções de filtro indisponíveis", cut.Find(".fs-grid-facet-error").TextContent);
    }

    /// <summary>
    /// Implements only IFSGridDataProvider and calls Apply without a culture argument.
    /// </summary>
    private sealed class OnlyData(IReadOnlyList<Pessoa> items, IReadOnlyList<FSGridColumn<Pessoa>> columns) : IFSGridDataProvider<Pessoa>
    {
        public Task<FSGridResult<Pessoa>> QueryAsync(FSGridQuery query, CancellationToken cancellationToken) =>
            Task.FromResult(FSGridQueryProcessor.Apply(items, query, columns));
    }
}

public class GridLayoutTests : HostContext
{
    /// <summary>
    /// Unlike GridTests.Grid, the provider branch passes no FacetProvider, and extra is required.
    /// </summary>
    private IRenderedComponent<FSGrid<Pessoa>> Grid(bool provider, Action<ComponentParameterCollectionBuilder<FSGrid<Pessoa>>> extra, FSGridColumn<Pessoa>[]? columns = null)
    {
        var items = GridTests.People();
        columns ??= GridTests.Columns();
        return Render<FSGrid<Pessoa>>(p =>
        {
            p.Add(x => x.Colunas, columns).Add(x => x.KeySelector, x => x.Id).Add(x => x.Culture, CultureInfo.InvariantCulture);
            if (provider) p.Add(x => x.Provider, new PessoaProvider(items, columns)); else p.Add(x => x.Itens, items);
            extra(p);
        });
    }

    /// <summary>
    /// Returns the data-column of each header cell in display order.
    /// </summary>
    private static string[] Headers(IRenderedComponent<FSGrid<Pessoa>> cut) => cut.FindAll("thead th[data-column]").Select(th => th.GetAttribute("data-column")!).ToArray();

    [Theory, InlineData(false), InlineData(true)]
    public void Groups_by_the_chosen_column_and_by_AgruparPor_on_two_levels(bool provider)
    {
        var cut = Grid(provider, p => p.Add(x => x.HabilitarAgrupamento, true));
        cut.Find("select[aria-label='Agrupar por']").Change("Cidade");
        // Grouping by Cidade produces one label per city, with Natal before Recife.
        Assert.Equal(["Cidade: Natal", "Cidade: Recife"], cut.FindAll("tbody .fs-grid-group-label").Select(e => e.TextContent).ToArray());

        // AgruparPor takes semicolon-separated column names as nested levels. The group rows come
        // out as Natal, then Bruno; Recife, then Ana and Carla. That yields the five classes
        // below, and the fifth row is Carla's group with a count of 1.
        cut = Grid(provider, p => p.Add(x => x.AgruparPor, "Cidade;Nome"));
        Assert.Equal(["fs-grid-group-level-1", "fs-grid-group-level-2", "fs-grid-group-level-1", "fs-grid-group-level-2", "fs-grid-group-level-2"],
            cut.FindAll("tbody tr.fs-grid-group-row").Select(tr => tr.ClassList.Last()).ToArray());
        Assert.Equal("Nome: Carla (1)", cut.FindAll("tbody tr.fs-grid-group-row")[4].TextContent);
    }

    [Fact]
    public void Columns_of_one_visual_group_share_a_cell_except_when_editing_inline()
    {
        var columns = GridTests.Columns();
        // Nome and Cidade share VisualGroup 1. The merged column keeps Nome's data-column, its
        // header starts with VisualGroupTitle "Pessoa", and Cidade is shown with its title prefix
        // because ShowTitleInVisualGroup is set.
        columns[0] = new() { Name = "Nome", Title = "Nome", Value = p => p.Nome, SetValue = (p, v) => p.Nome = v as string ?? "", VisualGroup = 1, VisualGroupTitle = "Pessoa" };
        columns[1] = new() { Name = "Cidade", Title = "Cidade", Value = p => p.Cidade, SetValue = (p, v) => p.Cidade = v as string ?? "", VisualGroup = 1, ShowTitleInVisualGroup = true };
        var cut = Grid(false, _ => { }, columns);
        Assert.Equal(["Nome", "Saldo", "Data"], Headers(cut));
        Assert.StartsWith("Pessoa", cut.Find("thead th[data-column=Nome]").TextContent.Trim());
        var cell = cut.Find("tbody tr td:has(.fs-grid-visual-value[data-field=Nome])");
        // The shared cell holds Ana, then "Cidade: Recife", with exactly one br between them.
        Assert.Equal("Ana Cidade: Recife", string.Join(" ", cell.QuerySelectorAll(".fs-grid-visual-value").Select(e => e.TextContent)));
        Assert.Single(cell.QuerySelectorAll("br"));

        // With open inline editing enabled, the group is split back into one header per column.
        cut = Grid(false, p => p.Add(x => x.HabilitarEdicaoInlineAberta, true), columns);
        Assert.Equal(["Nome", "Cidade", "Saldo", "Data"], Headers(cut));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Column_chooser_hides_a_column_and_moving_reorders_them(bool provider)
    {
        var cut = Grid(provider, p => p.Add(x => x.HabilitarSeletorColunas, true).Add(x => x.HabilitarMoverColunas, true));
        // Unchecking Saldo in the column chooser removes its header.
        cut.FindAll(".fs-grid-column-menu label").Single(l => l.TextContent == "Saldo").QuerySelector("input")!.Change(false);
        Assert.Equal(["Nome", "Cidade", "Data"], Headers(cut));
        // Nome's second move button moves it one place right, past Cidade.
        cut.FindAll("th[data-column=Nome] .fs-grid-column-move button")[1].Click();
        Assert.Equal(["Cidade", "Nome", "Data"], Headers(cut));
        Assert.Equal("true", cut.Find("th[data-column=Data]").GetAttribute("draggable"));
        // Dropping Data onto Cidade places Data before Cidade, turning Cidade, Nome, Data into
        // Data, Cidade, Nome.
        cut.Find("th[data-column=Data]").TriggerEvent("ondragstart", new Microsoft.AspNetCore.Components.Web.DragEventArgs());
        cut.Find("th[data-column=Cidade]").TriggerEvent("ondrop", new Microsoft.AspNetCore.Components.Web.DragEventArgs());
        Assert.Equal(["Data", "Cidade", "Nome"], Headers(cut));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Card_view_shows_each_record_as_a_card_and_can_be_forced(bool provider)
    {
        // Cards are rendered next to the table without any toggle. The ColunaPrincipalCardView
        // column, Cidade, becomes each card's main value, and the other columns become dt terms in
        // column order.
        var cut = Grid(provider, p => p.Add(x => x.ColunaPrincipalCardView, "Cidade"));
        var cards = cut.FindAll(".fs-grid-card-view article.fs-grid-card");
        Assert.Equal(3, cards.Count);
        Assert.Equal("Recife", cards[0].QuerySelector(".fs-grid-card__main-value")!.TextContent);
        Assert.Equal(["Nome", "Saldo", "Data"], cards[0].QuerySelectorAll("dt").Select(dt => dt.TextContent).ToArray());
        // The toggle adds fs-grid-cards-forced to the card view and hides the table wrapper with
        // d-none.
        cut.Find(".fs-grid-toggle-cards").Click();
        Assert.Contains("fs-grid-cards-forced", cut.Find(".fs-grid-card-view").ClassName);
        Assert.Contains("d-none", cut.Find(".fs-grid-table-wrap").ClassName);
    }
}

public class GridDetailTests : HostContext
{
    /// <summary>
    /// Detail cells read their values from the row's Values dictionary by column name.
    /// </summary>
    private static readonly FSGridColumn<FSGridDetailRow>[] DetailColumns =
    [
        new() { Name = "Item", Title = "Item", Value = row => row.Values["Item"] },
        new() { Name = "Qtd", Title = "Qtd", Value = row => row.Values["Qtd"] },
    ];

    /// <summary>
    /// The parent key is stored under "Pedido", the name these grids pass as DetailRowChavePai.
    /// </summary>
    private static FSGridDetailRow Row(string key, string parent, string item, int qtd) =>
        new(key, new Dictionary<string, object?> { ["Pedido"] = parent, ["Item"] = item, ["Qtd"] = qtd });

    /// <summary>
    /// Returns one row, Caneta, for parent key "1" and an empty list for any other key, logging
    /// each query.
    /// </summary>
    private sealed class Details : IFSGridDetailProvider<Pessoa>
    {
        public List<FSGridDetailQuery<Pessoa>> Queries { get; } = [];
        public Task<FSGridDetailResult> QueryDetailsAsync(FSGridDetailQuery<Pessoa> query, CancellationToken cancellationToken)
        {
            Queries.Add(query);
            return Task.FromResult(new FSGridDetailResult(query.ParentKey == "1" ? [Row("x", "1", "Caneta", 3)] : []));
        }
    }

    private IRenderedComponent<FSGrid<Pessoa>> Grid(Action<ComponentParameterCollectionBuilder<FSGrid<Pessoa>>> extra) =>
        Render<FSGrid<Pessoa>>(p =>
        {
            p.Add(x => x.Colunas, GridTests.Columns()).Add(x => x.KeySelector, x => x.Id).Add(x => x.Itens, GridTests.People())
             .Add(x => x.HabilitarDetailRow, true).Add(x => x.DetailItems, DetailColumns).Add(x => x.DetailRowChavePai, "Pedido");
            extra(p);
        });

    /// <summary>
    /// Returns the Item cells of the detail table under the given parent row, in order.
    /// </summary>
    private static string[] DetailItems(IRenderedComponent<FSGrid<Pessoa>> cut, string parent) =>
        cut.FindAll($"tr.fs-grid-detail-row[data-parent='{parent}'] tbody [data-field=Item]").Select(e => e.TextContent).ToArray();

    [Fact]
    public void Detail_rows_of_a_parent_open_from_DetailRows()
    {
        // Two of the three detail rows belong to parent "1". Opening Ana (Id "1") shows Lápis and
        // Borracha in the given order, but not Régua, which belongs to parent "2".
        var cut = Grid(p => p.Add(x => x.DetailRows, [Row("a", "1", "Lápis", 2), Row("b", "1", "Borracha", 1), Row("c", "2", "Régua", 5)]));
        Assert.Empty(cut.FindAll("tr.fs-grid-detail-row"));
        cut.Find("tbody tr[aria-label^=Ana] .fs-grid-detail-toggle").Click();
        Assert.Equal(["Lápis", "Borracha"], DetailItems(cut, "1"));
        Assert.Equal("true", cut.Find("tbody tr[aria-label^=Ana] .fs-grid-detail-toggle").GetAttribute("aria-expanded"));
        // A second click on the same toggle collapses the details again.
        cut.Find("tbody tr[aria-label^=Ana] .fs-grid-detail-toggle").Click();
        Assert.Empty(cut.FindAll("tr.fs-grid-detail-row"));
    }

    [Fact]
    public void Detail_rows_come_from_the_detail_provider_and_an_empty_parent_says_so()
    {
        var provider = new Details();
        // DetailRowExpandido opens every parent from the first render, and the provider answers
        // asynchronously, so the assertion is retried until the rows appear.
        var cut = Grid(p => p.Add(x => x.DetailProvider, provider).Add(x => x.DetailRowExpandido, true));
        cut.WaitForAssertion(() => Assert.Equal(["Caneta"], DetailItems(cut, "1")));
        // Bruno (Id "2") gets an empty result and shows the empty-details message.
        Assert.Equal("Nenhum detalhe encontrado.", cut.Find("tr.fs-grid-detail-row[data-parent='2'] .fs-grid-detail-empty").TextContent);
        // The first query was for Ana, carrying her key, the configured parent column name and the
        // parent record itself.
        Assert.Equal(("1", "Pedido", "Ana"), (provider.Queries[0].ParentKey, provider.Queries[0].ParentColumn, provider.Queries[0].Parent.Nome));
    }
}

public class GridCellTests : HostContext
{
    public enum Modo { Manual, Automatico }
    public enum Situacao { Ativo, Inativo }
    public sealed record Linha(string Id, Modo Modo, Situacao Status, int Nivel, string Perfis, string Texto);

    [Fact]
    public void Cells_show_enum_badges_coded_values_checklist_badges_and_templates()
    {
        // CodigoValor is a semicolon list indexed by the value, so Nivel 2 shows the third entry,
        // "Alto". The checklist maps the stored "lei;adm" through OpcoesValores to the labels
        // Leitor and Administrador, keeping the stored order. The template's markup is rendered as
        // given.
        FSGridColumn<Linha>[] columns =
        [
            new() { Name = "Modo", Title = "Modo", Value = l => l.Modo },
            new() { Name = "Status", Title = "Status", Value = l => l.Status },
            new() { Name = "Nivel", Title = "Nível", Value = l => l.Nivel, CodigoValor = "Baixo;Médio;Alto" },
            new() { Name = "Perfis", Title = "Perfis", Value = l => l.Perfis, FieldType = FSGridFieldType.CheckList, Opcoes = "Administrador;Leitor", OpcoesValores = "adm;lei" },
            new() { Name = "Texto", Title = "Texto", Value = l => l.Texto, Template = l => b => b.AddMarkupContent(0, $"<em>{l.Texto}</em>") },
        ];
        var cut = Render<FSGrid<Linha>>(p => p.Add(x => x.Colunas, columns).Add(x => x.KeySelector, l => l.Id)
            .Add(x => x.Itens, [new Linha("1", Modo.Automatico, Situacao.Inativo, 2, "lei;adm", "livre")]));
        string Cell(string field) => cut.Find($"tbody [data-field={field}]").InnerHtml;
        Assert.Contains(">Automatico</span>", Cell("Modo"));
        Assert.Contains("data-status=\"Inativo\"", Cell("Status"));
        Assert.Equal("Alto", Cell("Nivel"));
        Assert.Equal(["Leitor", "Administrador"], cut.FindAll("tbody [data-field=Perfis] .badge").Select(b => b.TextContent));
        Assert.Equal("<em>livre</em>", Cell("Texto"));
    }
}
