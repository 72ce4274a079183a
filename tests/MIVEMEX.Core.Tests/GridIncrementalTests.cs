using System.Globalization;
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Grid;

namespace MIVEMEX.Core.Tests;

/// <summary>A server that hands out its records in batches (IFSGridIncrementalProvider); it can fail once at a given offset.</summary>
public sealed class PessoaBatchProvider(IReadOnlyList<Pessoa> items, IReadOnlyList<FSGridColumn<Pessoa>> columns, int failAt = -1) : IFSGridIncrementalProvider<Pessoa>
{
    /// <summary>
    /// Every batch request, in order, so tests can check offsets and cursors.
    /// </summary>
    public List<FSGridBatchQuery> Requests { get; } = [];
    public Task<FSGridResult<Pessoa>> QueryAsync(FSGridQuery query, CancellationToken cancellationToken) =>
        Task.FromResult(FSGridQueryProcessor.Apply(items, query, columns, CultureInfo.InvariantCulture));
    public Task<FSGridBatchResult<Pessoa>> QueryBatchAsync(FSGridBatchQuery request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // The failure happens once: failAt is reset, so a retry at the same offset succeeds.
        if (request.Offset == failAt) { failAt = -1; throw new IOException("connection reset"); }
        return Task.FromResult(FSGridBatchProcessor.Apply(items, columns, request, p => p.Id, CultureInfo.InvariantCulture));
    }
}

/// <summary>Incremental loading as a host renders it: batches appended until all records are in, with progress events.</summary>
public class GridIncrementalTests : HostContext
{
    private readonly List<FSGridLoadProgress> _progress = [];
    private readonly List<FSGridLoadProgress> _completed = [];

    private IRenderedComponent<FSGrid<Pessoa>> Grid(Action<ComponentParameterCollectionBuilder<FSGrid<Pessoa>>> source) =>
        Render<FSGrid<Pessoa>>(p =>
        {
            // Batch size 1 with no interval gives one record per batch, three batches in all, and
            // no waiting between them.
            p.Add(x => x.Colunas, GridTests.Columns()).Add(x => x.KeySelector, x => x.Id).Add(x => x.Culture, CultureInfo.InvariantCulture)
             .Add(x => x.TamanhoLoteCarregamentoIncremental, 1).Add(x => x.IntervaloCarregamentoIncrementalMs, 0)
             .Add(x => x.OnProgressoCarregamento, (FSGridLoadProgress e) => _progress.Add(e))
             .Add(x => x.CarregamentoConcluido, (FSGridLoadProgress e) => _completed.Add(e));
            source(p);
        });

    private static string[] Names(IRenderedComponent<FSGrid<Pessoa>> cut) =>
        cut.FindAll("tbody .fs-grid-visual-value[data-field=Nome]").Select(e => e.TextContent.Trim()).ToArray();

    [Theory]
    [InlineData("client")]
    [InlineData("server")]
    [InlineData("paged provider")]
    public void Loads_batch_after_batch_until_all_records_are_in_and_reports_progress(string source)
    {
        var people = GridTests.People();
        var server = new PessoaBatchProvider(people, GridTests.Columns());
        var cut = Grid(p => _ = source switch
        {
            "client" => p.Add(x => x.HabilitarCarregamentoIncrementalCliente, true).Add(x => x.Itens, people),
            "server" => p.Add(x => x.HabilitarCarregamentoIncrementalServidor, true).Add(x => x.Provider, server).Add(x => x.CampoCursorCarregamentoIncremental, "Nome"),
            _ => p.Add(x => x.HabilitarCarregamentoIncrementalServidor, true).Add(x => x.Provider, new PessoaProvider(people, GridTests.Columns())),
        });

        cut.WaitForAssertion(() => Assert.Equal("Carregamento concluído.", cut.Find(".fs-grid-load-complete").TextContent), TimeSpan.FromSeconds(5));
        Assert.Equal(["Ana", "Bruno", "Carla"], Names(cut));
        Assert.Equal("3 / 3", cut.Find(".fs-grid-load-count").TextContent.Trim());
        // One progress event per batch. A null Total would appear as -1, and only the last event
        // is Completed.
        Assert.Equal([(1, 3, false), (2, 3, false), (3, 3, true)], _progress.Select(e => (e.Loaded, e.Total ?? -1, e.Completed)));
        Assert.Equal(new FSGridLoadProgress(3, 3, true), Assert.Single(_completed));
        if (source == "server")
            Assert.Equal([(0, false), (1, true), (2, true)], server.Requests.Select(r => (r.Offset, r.Cursor is not null)));
    }

    [Fact]
    public void A_failed_batch_stops_with_a_message_and_retry_continues_where_it_stopped()
    {
        var server = new PessoaBatchProvider(GridTests.People(), GridTests.Columns(), failAt: 1);
        var cut = Grid(p => p.Add(x => x.HabilitarCarregamentoIncrementalServidor, true).Add(x => x.Provider, server));

        cut.WaitForAssertion(() => Assert.Equal("Não foi possível continuar o carregamento.", cut.Find(".fs-grid-load-error").TextContent));
        Assert.Equal(["Ana"], Names(cut));
        // Only the batch that succeeded before the failure is reported.
        Assert.Equal(new FSGridLoadProgress(1, 3, false), Assert.Single(_progress));

        cut.Find(".fs-grid-incremental button.btn-link").Click();

        cut.WaitForAssertion(() => Assert.Equal(["Ana", "Bruno", "Carla"], Names(cut)), TimeSpan.FromSeconds(5));
        // Offset 1 appears twice, once failed and once retried, so loading resumes rather than
        // restarting at 0.
        Assert.Equal([0, 1, 1, 2], server.Requests.Select(r => r.Offset));
        // Completion is raised once, after the retry finishes.
        Assert.Single(_completed);
    }
}
