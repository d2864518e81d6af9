/*
 * Tests of OkxRestClient and GridEngine against the OKX stand-in, started for each test on a free
 * loopback port with BTC-USDT-SWAP at 60000 and a 0.1 tick.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using OkxStub;
using Xunit;

namespace OkxGridTrader.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own stub server with fresh
/// prices and no orders.
/// </summary>
public sealed class GridTraderTests : IAsyncLifetime
{
    private const string Btc = "BTC-USDT-SWAP";
    private static readonly ApiCredentials Account = new("stub-key", "stub-secret", "stub-passphrase", true);
    private WebApplication _stub = null!;
    private string _url = "";
    private IReadOnlyList<GridOrder> _orders = [];

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; after StartAsync, Urls reports the address
        // actually bound.
        _stub = StubServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _stub.StartAsync();
        _url = _stub.Urls.First();
    }

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    [Fact]
    public async Task LastPriceFollowsAPriceMoveAndAnUnknownInstrumentThrows()
    {
        using var client = new OkxRestClient(Account, _url);
        await MovePriceAsync("61234.5");
        Assert.Equal(61234.5m, await client.GetLastPriceAsync(Btc, default));
        // The stub answers an unknown instrument with code 51001, which SendAsync turns into this
        // exception.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetLastPriceAsync("NOPE-USDT-SWAP", default));
        Assert.Contains("Instrument ID does not exist", error.Message);
    }

    [Fact]
    public async Task SignedCallNeedsTheRightSecret()
    {
        // Key and passphrase still match, so the signature check is the one that fails.
        using var wrong = new OkxRestClient(Account with { SecretKey = "other" }, _url);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.GetEquityAsync(default));
        Assert.Contains("Invalid Sign", error.Message);
        using var right = new OkxRestClient(Account, _url);
        Assert.Equal(10000m, await right.GetEquityAsync(default));
    }

    [Fact]
    public async Task TestConnectionLogsThePriceOrThrowsTheExchangesMessage()
    {
        await using var engine = new GridEngine(_url);
        var log = new List<string>();
        engine.Log += log.Add;
        await engine.TestConnectionAsync(Account, Btc, default);
        Assert.Contains(log, line => line.Contains("60000"));
        // A wrong key fails on the signed balance call, before the price is fetched.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.TestConnectionAsync(Account with { ApiKey = "other" }, Btc, default));
        Assert.Contains("Invalid OK-ACCESS-KEY", error.Message);
    }

    [Fact]
    public async Task ArithmeticStartLeavesTheLevelNearestThePriceEmpty()
    {
        await MovePriceAsync("60600");
        await using var engine = await StartAsync(Grid(58000m, 62000m, 3));
        Assert.True(engine.IsRunning);
        // Levels 58000, 59333.3, 60666.7 and 62000: the tick rounds them, and 60666.7 is nearest.
        Assert.Equal([("buy", 58000m), ("buy", 59333.3m), ("sell", 62000m)], _orders.Select(o => (o.Side, o.Price)));
    }

    [Fact]
    public async Task GeometricStartSpacesLevelsByEqualRatios()
    {
        // A ratio of 240000 / 15000 = 16 over 4 steps doubles each level: 15000, 30000, 60000,
        // 120000, 240000. The price of 60000 leaves the middle level empty.
        await using var engine = await StartAsync(Grid(15000m, 240000m, 4) with { Geometric = true });
        Assert.Equal([("buy", 15000m), ("buy", 30000m), ("sell", 120000m), ("sell", 240000m)], _orders.Select(o => (o.Side, o.Price)));
    }

    [Fact]
    public async Task AFilledBuyPlacesTheSellOneLevelUp()
    {
        // Levels run 58000 to 62000 in steps of 1000 with the price at 60000, giving buys at 58000
        // and 59000 and sells at 61000 and 62000.
        await using var engine = await StartAsync(Grid(58000m, 62000m, 4));
        var changed = new TaskCompletionSource<IReadOnlyList<GridOrder>>();
        // Polls before the move change nothing, so the first notification is the pass that sees
        // the fill at 59000 and places the sell at level 2. TrySetResult lets later notifications
        // pass without throwing.
        engine.OrdersChanged += list => changed.TrySetResult(list);
        await MovePriceAsync("59000");
        // With a poll every two seconds, the fill shows well within ten.
        var orders = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("filled", orders.Single(o => o.Price == 59000m).State);
        Assert.Contains(orders, o => o is { Side: "sell", Price: 60000m, State: "live" });
    }

    [Fact]
    public async Task StopCancelsTheLiveOrdersOnTheExchange()
    {
        await using var engine = await StartAsync(Grid(58000m, 62000m, 4));
        // The four starting orders must end up canceled on the exchange itself, not only in the
        // engine's list.
        await engine.StopAsync(true);
        Assert.False(engine.IsRunning);
        using var client = new OkxRestClient(Account, _url);
        Assert.Equal(4, _orders.Count);
        foreach (var order in _orders)
        {
            Assert.Equal("canceled", await client.GetOrderStateAsync(Btc, order.OrderId, default));
        }
    }

    /// <summary>
    /// The cases are a zero lower bound, bounds the wrong way round, and a single grid.
    /// </summary>
    [Theory]
    [InlineData(0, 62000, 4)]
    [InlineData(62000, 58000, 4)]
    [InlineData(58000, 62000, 1)]
    public async Task BadSettingsThrowBeforeAnyOrder(decimal lower, decimal upper, int gridCount)
    {
        await using var engine = new GridEngine(_url);
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartAsync(Account, Grid(lower, upper, gridCount), default));
        Assert.False(engine.IsRunning);
        using var client = new OkxRestClient(Account, _url);
        // The stub numbers orders from 1, so a missing order 1 shows that nothing was placed.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetOrderStateAsync(Btc, "1", default));
        Assert.Contains("Order does not exist", error.Message);
    }

    /// <summary>
    /// Size 0.01, cross margin, leverage 5, arithmetic spacing, simulated account.
    /// </summary>
    private static GridSettings Grid(decimal lower, decimal upper, int gridCount) => new(Btc, lower, upper, gridCount, 0.01m, "cross", 5, false, true);

    /// <summary>Starts an engine on the stand-in; _orders follows its OrdersChanged.</summary>
    private async Task<GridEngine> StartAsync(GridSettings settings)
    {
        var engine = new GridEngine(_url);
        // Subscribed before the start, so the list that StartAsync reports is caught.
        engine.OrdersChanged += list => _orders = list;
        await engine.StartAsync(Account, settings, default);
        return engine;
    }

    private async Task MovePriceAsync(string last)
    {
        // EnsureSuccessStatusCode checks only the HTTP status; the stub puts its own errors in the
        // JSON body.
        using var http = new HttpClient();
        (await http.PostAsJsonAsync($"{_url}/stub/price", new { instId = Btc, last })).EnsureSuccessStatusCode();
    }
}
