/*
 * Tests of OkxRestClient against the OKX stand-in, started for each test on a free
 * loopback port with BTC-USDT-SWAP at 60000 and a 0.1 tick.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using OkxStub;
using Xunit;

namespace OkxGridTrader.Tests;

public sealed class GridTraderTests : IAsyncLifetime
{
    private const string Btc = "BTC-USDT-SWAP";
    private static readonly ApiCredentials Account = new("stub-key", "stub-secret", "stub-passphrase", true);
    private WebApplication _stub = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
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
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetLastPriceAsync("NOPE-USDT-SWAP", default));
        Assert.Contains("Instrument ID does not exist", error.Message);
    }

    [Fact]
    public async Task SignedCallNeedsTheRightSecret()
    {
        using var wrong = new OkxRestClient(Account with { SecretKey = "other" }, _url);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.GetEquityAsync(default));
        Assert.Contains("Invalid Sign", error.Message);
        using var right = new OkxRestClient(Account, _url);
        Assert.Equal(10000m, await right.GetEquityAsync(default));
    }

    private async Task MovePriceAsync(string last)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync($"{_url}/stub/price", new { instId = Btc, last })).EnsureSuccessStatusCode();
    }
}
