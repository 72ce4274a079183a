using System.Globalization;
using MIVEMEX.Core.Components;
using MIVEMEX.Core.Grid;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace MIVEMEX.Core.Tests;

/// <summary>The grid's Redis result cache (HabilitarRedis with a provider) against a real redis-server on 127.0.0.1:6379.</summary>
public class GridRedisTests : HostContext
{
    private readonly List<Pessoa> _items = GridTests.People();
    private readonly PessoaProvider _provider;
    private readonly string _isolation = Guid.NewGuid().ToString("N");

    public GridRedisTests()
    {
        try
        {
            using var redis = ConnectionMultiplexer.Connect("127.0.0.1:6379,connectTimeout=2000");
            redis.GetDatabase().Ping();
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("The grid Redis tests need redis-server on 127.0.0.1:6379 (start it with `redis-server --daemonize yes`; .ci/run does): " + e.Message, e);
        }
        _provider = new PessoaProvider(_items, GridTests.Columns());
    }

    private void Configure(string allowedHosts = "localhost", string connection = "127.0.0.1:6379") =>
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:MIVEMEXRedis"] = connection,
            ["MIVEMEX:Redis:AllowedHosts"] = allowedHosts,
        }).Build());

    private IRenderedComponent<FSGrid<Pessoa>> Grid(string? isolation = null, int pageSize = 10) => Render<FSGrid<Pessoa>>(p => p
        .Add(x => x.Id, "pessoas").Add(x => x.Colunas, GridTests.Columns()).Add(x => x.KeySelector, x => x.Id).Add(x => x.Culture, CultureInfo.InvariantCulture)
        .Add(x => x.Provider, _provider).Add(x => x.HabilitarRedis, true).Add(x => x.ChavesIsolamentoRedis, isolation ?? _isolation)
        .Add(x => x.ItensPorPagina, pageSize).Add(x => x.HabilitarExcluir, true)
        .Add(x => x.OperationHandler, operation =>
        {
            _items.RemoveAll(p => p.Id == operation.Key);
            return Task.FromResult(FSGridOperationResult.Ok());
        }));

    private static void ShowsNames(IRenderedComponent<FSGrid<Pessoa>> cut, params string[] names) => cut.WaitForAssertion(() =>
        Assert.Equal(names, cut.FindAll("tbody .fs-grid-visual-value[data-field=Nome]").Select(e => e.TextContent.Trim())));

    [Fact]
    public void A_second_identical_query_is_served_from_Redis_and_a_delete_invalidates_it()
    {
        Configure();
        ShowsNames(Grid(), "Ana", "Bruno", "Carla");
        Assert.Single(_provider.Queries);

        var second = Grid();
        ShowsNames(second, "Ana", "Bruno", "Carla");
        Assert.Single(_provider.Queries);

        second.Find("tbody tr[aria-label^=Bruno] .fs-grid-actions-cell .btn-outline-danger").Click();
        second.WaitForElement(".modal-footer .btn-danger").Click();
        ShowsNames(second, "Ana", "Carla");

        var queriesAfterDelete = _provider.Queries.Count;
        ShowsNames(Grid(), "Ana", "Carla");
        Assert.Equal(queriesAfterDelete + 1, _provider.Queries.Count);
    }

    [Theory]
    [InlineData("host not allowed")]
    [InlineData("other isolation key")]
    [InlineData("other query")]
    [InlineData("server unreachable")]
    public void The_cache_is_not_shared_outside_its_host_scope_and_query_and_a_dead_server_only_bypasses_it(string @case)
    {
        Configure(@case == "host not allowed" ? "example.com" : "localhost",
            @case == "server unreachable" ? "127.0.0.1:1,connectTimeout=300,asyncTimeout=300,syncTimeout=300" : "127.0.0.1:6379");
        ShowsNames(Grid(), "Ana", "Bruno", "Carla");

        var second = @case switch
        {
            "other isolation key" => Grid(isolation: _isolation + "-b"),
            "other query" => Grid(pageSize: 2),
            _ => Grid(),
        };

        ShowsNames(second, @case == "other query" ? ["Ana", "Bruno"] : ["Ana", "Bruno", "Carla"]);
        Assert.Equal(2, _provider.Queries.Count);
    }
}
