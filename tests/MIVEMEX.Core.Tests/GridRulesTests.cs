using System.Globalization;
using System.IO;
using MIVEMEX.Core.Grid;

namespace MIVEMEX.Core.Tests;

/// <summary>The rules under the grid's jobs: query, facets, batches, validation and visual groups.</summary>
public class GridRulesTests
{
    public sealed record Row(string Id, string Nome, string? Cidade, string? Tags, DateTime? Data, int? Qtd);

    private static readonly Row[] Rows =
    [
        new("1", "Ana", "R", "vip;novo", new(2024, 1, 10, 23, 59, 0), 5),
        new("2", "Bruno", "N", "vip", new(2024, 1, 11), null),
        new("3", "Carla", "R", "novo", null, 12),
        new("4", "Davi", null, null, new(2024, 1, 9), 1),
    ];

    private static FSGridColumn<Row>[] Columns() =>
    [
        new() { Name = "Nome", Title = "Nome", Value = r => r.Nome },
        new() { Name = "Cidade", Title = "Cidade", Value = r => r.Cidade, FieldType = FSGridFieldType.Combobox, Opcoes = "Recife;Natal", OpcoesValores = "R;N" },
        new() { Name = "Tags", Title = "Tags", Value = r => r.Tags, FilterKind = FSGridFilterKind.Tags },
        new() { Name = "Data", Title = "Data", Value = r => r.Data, FilterKind = FSGridFilterKind.Date },
        new() { Name = "Qtd", Title = "Qtd", Value = r => r.Qtd },
        new() { Name = "Oculta", Title = "Oculta", Value = r => r.Id == "4" ? "segredo" : "", Visible = false },
        new() { Name = "Fixa", Title = "Fixa", Value = r => r.Nome, Filterable = false },
    ];

    private static string Ids(IEnumerable<Row> rows) => string.Join(",", rows.Select(r => r.Id));

    public static TheoryData<string, FSGridQuery> Queries => new()
    {
        // search reads the option text as well as the stored code; hidden columns are not searched
        { "1,3", new(0, 10, Search: "recife") },
        { "", new(0, 10, Search: "segredo") },
        // a filter on a column that is not filterable is ignored
        { "1,2,3,4", new(0, 10, Filters: new Dictionary<string, string> { ["Fixa"] = "zzz" }) },
        // exact text, tag lists (all chosen tags), value lists
        { "3", new(0, 10, AdvancedFilters: new Dictionary<string, FSGridFilter> { ["Nome"] = new("carla", true) }) },
        { "", new(0, 10, AdvancedFilters: new Dictionary<string, FSGridFilter> { ["Nome"] = new("Car", true) }) },
        { "1", new(0, 10, AdvancedFilters: new Dictionary<string, FSGridFilter> { ["Tags"] = new(SelectedValues: ["VIP", "novo"]) }) },
        { "1,3", new(0, 10, AdvancedFilters: new Dictionary<string, FSGridFilter> { ["Cidade"] = new(SelectedValues: ["R"]) }) },
        // a date range keeps the whole end day when its end comes from FSGridDateFilter.Parse; rows without a date drop out
        { "1,4", new(0, 10, AdvancedFilters: new Dictionary<string, FSGridFilter> { ["Data"] = new(Start: FSGridDateFilter.Parse("2024-01-09", FSGridFilterKind.Date, false), End: FSGridDateFilter.Parse("2024-01-10", FSGridFilterKind.Date, true)) }) },
        // sorting puts nulls first and compares numbers as numbers; the offset wins over the page index
        { "2,4,1,3", new(0, 10, SortColumn: "Qtd", SortDirection: FSGridSortDirection.Ascending) },
        { "3,1", new(0, 2, SortColumn: "Qtd", SortDirection: FSGridSortDirection.Descending) },
        { "2,3", new(5, 2, Offset: 1) },
    };

    [Theory, MemberData(nameof(Queries))]
    public void Query_processor_searches_filters_sorts_and_pages(string expected, FSGridQuery query)
    {
        var result = FSGridQueryProcessor.Apply(Rows, query, Columns(), CultureInfo.InvariantCulture);
        Assert.Equal(expected, Ids(result.Items));
    }

    [Fact]
    public void Query_processor_counts_the_whole_filtered_set_and_groups_by_display_value()
    {
        var result = FSGridQueryProcessor.Apply(Rows, new(1, 2, SortColumn: "Nome"), Columns());
        Assert.Equal(("3,4", 4), (Ids(result.Items), result.TotalCount));
        var groups = FSGridQueryProcessor.Group(Rows, Columns()[1]);
        Assert.Equal(["", "N", "R"], groups.Select(g => g.Key));
        Assert.Equal("1,3", Ids(groups[2].Items));
    }

    [Fact]
    public void Facets_count_values_under_the_other_filters_but_not_their_own()
    {
        var query = new FSGridQuery(0, 10, AdvancedFilters: new Dictionary<string, FSGridFilter>
        {
            ["Cidade"] = new(SelectedValues: ["R"]),
            ["Tags"] = new(SelectedValues: ["vip"]),
        });
        var cities = FSGridFacets.Build(Rows, Columns(), new("Cidade", query));
        Assert.Equal([("N", 1), ("R", 1)], cities.Values.Select(v => (v.Value, v.Count)));
        var tags = FSGridFacets.Build(Rows, Columns(), new("Tags", query));
        Assert.Equal([("novo", 2), ("vip", 1)], tags.Values.Select(v => (v.Value, v.Count)));
        Assert.Equal(2, tags.TotalCount);
    }

    [Theory]
    [InlineData("Cidade", "natal", 200, "N", false)]
    [InlineData("Nome", null, 2, "Ana,Bruno", true)]
    [InlineData("Fixa", null, 200, "", false)]
    public void Facets_search_the_option_text_and_stop_at_the_limit(string column, string? search, int limit, string values, bool more)
    {
        var result = FSGridFacets.Build(Rows, Columns(), new(column, new(0, 10), search, limit));
        Assert.Equal((values, more), (string.Join(",", result.Values.Select(v => v.Value)), result.HasMore));
    }

    [Fact]
    public void Batches_continue_by_offset_or_cursor_in_a_stable_order()
    {
        var columns = Columns();
        var first = FSGridBatchProcessor.Apply(Rows, columns, new(new(0, 10), 0, 3, CursorField: "Nome", OrderBy: "Qtd desc"), r => r.Id);
        Assert.Equal(("3,1,4", true, 4), (Ids(first.Items), first.HasMore, first.TotalCount));
        var second = FSGridBatchProcessor.Apply(Rows, columns, new(new(0, 10), 3, 3, first.NextCursor, "Nome", OrderBy: "Qtd desc"), r => r.Id);
        Assert.Equal(("2", false, null), (Ids(second.Items), second.HasMore, second.NextCursor));
        var byOffset = FSGridBatchProcessor.Apply(Rows, columns, new(new(0, 10, Search: "a"), 2, 2), r => r.Id);
        Assert.Equal("3,4", Ids(byOffset.Items));
    }

    public static TheoryData<Type, FSGridBatchQuery, Row[]> RefusedBatches => new()
    {
        { typeof(ArgumentException), new(new(0, 10), 0, 2, CursorField: "Nada"), Rows },
        { typeof(ArgumentException), new(new(0, 10), 0, 2, OrderBy: "Nome sideways"), Rows },
        { typeof(InvalidDataException), new(new(0, 10), 0, 2), [.. Rows, Rows[0]] },
    };

    [Theory, MemberData(nameof(RefusedBatches))]
    public void Batches_refuse_unknown_fields_and_duplicate_keys(Type error, FSGridBatchQuery request, Row[] rows)
    {
        Assert.Throws(error, () => FSGridBatchProcessor.Apply(rows, Columns(), request, r => r.Id));
    }

    [Fact]
    public void A_cursor_from_another_query_is_refused()
    {
        var first = FSGridBatchProcessor.Apply(Rows, Columns(), new(new(0, 10), 0, 1, CursorField: "Nome"), r => r.Id);
        Assert.Throws<InvalidDataException>(() => FSGridBatchProcessor.Apply(Rows, Columns(), new(new(0, 10, Search: "a"), 1, 1, first.NextCursor, "Nome"), r => r.Id));
    }

    [Fact]
    public void Batch_state_appends_and_refuses_a_batch_that_breaks_the_contract()
    {
        var state = new FSGridBatchState<Row>();
        state.Accept(new(new(0, 10), 0, 2), new(Rows[..2], true, 4), r => r.Id);
        Assert.Equal((2, true), (state.Offset, state.HasMore));
        Assert.Throws<InvalidDataException>(() => state.Accept(new(new(0, 10), 2, 2), new(Rows[..2], true, 4), r => r.Id));
        Assert.Throws<InvalidDataException>(() => state.Accept(new(new(0, 10), 2, 2), new(Rows[2..3], false, 4), r => r.Id));
        Assert.Throws<InvalidDataException>(() => state.Accept(new(new(0, 10), 0, 2), new(Rows[2..], false, 4), r => r.Id));
        state.Accept(new(new(0, 10), 2, 2), new(Rows[2..], false, 4), r => r.Id);
        Assert.Equal(("1,2,3,4", false), (Ids(state.Items), state.HasMore));
    }

    public static TheoryData<bool, FSGridColumn<Row>, Row> Validations => new()
    {
        { false, new() { Name = "Nome", Title = "Nome", Value = r => r.Nome, Required = true }, Rows[0] with { Nome = "  " } },
        { true, new() { Name = "Nome", Title = "Nome", Value = r => r.Nome, Required = true, ReadOnly = true }, Rows[0] with { Nome = "" } },
        { true, new() { Name = "Nome", Title = "Nome", Value = r => r.Nome, Required = true, FieldType = FSGridFieldType.Label }, Rows[0] with { Nome = "" } },
        { false, new() { Name = "Qtd", Title = "Qtd", Value = r => r.Qtd, Required = true, FieldType = FSGridFieldType.Integer }, Rows[1] },
        { true, new() { Name = "Qtd", Title = "Qtd", Value = r => r.Qtd, Required = true, FieldType = FSGridFieldType.Integer }, Rows[0] },
        { false, new() { Name = "Nome", Title = "Nome", Value = r => r.Nome, Required = true, FieldType = FSGridFieldType.Html }, Rows[0] with { Nome = "<p>&nbsp;</p>" } },
        { true, new() { Name = "Nome", Title = "Nome", Value = r => r.Nome, MaxLength = 8, FieldType = FSGridFieldType.Html }, Rows[0] with { Nome = "<p><b>Ana</b></p>" } },
        { false, new() { Name = "Nome", Title = "Nome", Value = r => r.Nome, MaxLength = 3 }, Rows[0] with { Nome = "Anabela" } },
        { false, new() { Name = "Tags", Title = "Tags", Value = r => r.Tags, FieldType = FSGridFieldType.Tags, MaxTags = 1 }, Rows[0] },
        { true, new() { Name = "Tags", Title = "Tags", Value = r => r.Tags, FieldType = FSGridFieldType.Tags, MaxTags = 2 }, Rows[0] },
    };

    [Theory, MemberData(nameof(Validations))]
    public void Validation_applies_required_length_and_tag_limits(bool valid, FSGridColumn<Row> column, Row row)
    {
        Assert.Equal(valid, FSGridValidation.IsValid(column, row));
    }

    [Theory]
    [InlineData(new[] { 1, 1, 0, 2, 2, 1 }, false, "A+B|C|D+E|F")]
    [InlineData(new[] { 0, 0, 3, 3, 3, 0 }, false, "A|B|C+D+E|F")]
    [InlineData(new[] { 1, 1, 0, 2, 2, 1 }, true, "A|B|C|D|E|F")]
    public void Visual_columns_join_neighbours_of_the_same_group(int[] groups, bool inline, string expected)
    {
        var columns = groups.Select((group, index) => new FSGridColumn<Row>
        {
            Name = ((char)('A' + index)).ToString(), Title = "T" + index, Value = r => r.Nome, VisualGroup = group,
            VisualGroupTitle = index == 4 ? "Grupo" : null,
        }).ToArray();
        var visuals = FSGridVisualColumn<Row>.Resolve(columns, inline);
        Assert.Equal(expected, string.Join("|", visuals.Select(v => string.Join("+", v.Columns.Select(c => c.Name)))));
        Assert.All(visuals, v => Assert.Equal(v.Columns.Count > 1, v.Grouped));
        Assert.Equal(inline ? "T3" : "Grupo", visuals.First(v => v.Columns.Any(c => c.Name == "D")).Title);
    }
}
