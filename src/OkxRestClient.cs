/*
 * Client for the OKX REST API v5 calls that the window and GridEngine make. An answer whose code, or
 * whose order's sCode, is not "0" throws InvalidOperationException with the exchange's message.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static System.FormattableString;

namespace OkxGridTrader;

public sealed class OkxRestClient : IDisposable
{
    private readonly ApiCredentials _credentials;
    private readonly HttpClient _http;

    public OkxRestClient(ApiCredentials credentials, string baseUrl)
    {
        _credentials = credentials;
        _http = new HttpClient { BaseAddress = new Uri(baseUrl) };
    }

    public async Task<decimal> GetLastPriceAsync(string instrument, CancellationToken token) =>
        Number((await SendAsync($"/api/v5/market/ticker?instId={instrument}", null, false, token))["last"]);

    public async Task<decimal> GetTickSizeAsync(string instrument, CancellationToken token) =>
        Number((await SendAsync($"/api/v5/public/instruments?instType=SWAP&instId={instrument}", null, false, token))["tickSz"]);

    public async Task<decimal> GetEquityAsync(CancellationToken token) =>
        Number((await SendAsync("/api/v5/account/balance", null, true, token))["totalEq"]);

    public Task SetLeverageAsync(string instrument, int leverage, string marginMode, CancellationToken token) =>
        SendAsync("/api/v5/account/set-leverage", new { instId = instrument, lever = Invariant($"{leverage}"), mgnMode = marginMode }, true, token);

    /// <summary>The margin mode is the order's trade mode; returns the order's id.</summary>
    public async Task<string> PlaceLimitOrderAsync(string instrument, string marginMode, string side, decimal price, decimal size, CancellationToken token) =>
        (string)(await SendAsync("/api/v5/trade/order", new
        {
            instId = instrument,
            tdMode = marginMode,
            side,
            ordType = "limit",
            px = Invariant($"{price}"),
            sz = Invariant($"{size}"),
        }, true, token))["ordId"]!;

    public Task CancelOrderAsync(string instrument, string orderId, CancellationToken token) =>
        SendAsync("/api/v5/trade/cancel-order", new { instId = instrument, ordId = orderId }, true, token);

    public async Task<string> GetOrderStateAsync(string instrument, string orderId, CancellationToken token) =>
        (string)(await SendAsync($"/api/v5/trade/order?instId={instrument}&ordId={orderId}", null, true, token))["state"]!;

    public void Dispose() => _http.Dispose();

    /// <summary>Sends a GET, or a POST when there is a body, and returns the first item of the answer's data.</summary>
    private async Task<JsonNode> SendAsync(string path, object? body, bool signed, CancellationToken token)
    {
        var method = body is null ? HttpMethod.Get : HttpMethod.Post;
        var json = body is null ? "" : JsonSerializer.Serialize(body);
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        if (signed)
        {
            // OKX signs timestamp + method + path with query + body with the secret key.
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var sign = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_credentials.SecretKey), Encoding.UTF8.GetBytes(timestamp + method.Method + path + json));
            request.Headers.Add("OK-ACCESS-KEY", _credentials.ApiKey);
            request.Headers.Add("OK-ACCESS-SIGN", Convert.ToBase64String(sign));
            request.Headers.Add("OK-ACCESS-TIMESTAMP", timestamp);
            request.Headers.Add("OK-ACCESS-PASSPHRASE", _credentials.Passphrase);
        }
        if (_credentials.Simulated)
        {
            request.Headers.Add("x-simulated-trading", "1");
        }

        using var response = await _http.SendAsync(request, token);
        var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync(token))!;
        var first = answer["data"]?.AsArray().FirstOrDefault();
        // An order call that fails answers with its own sCode and sMsg in data.
        if (first?["sCode"] is { } sCode && (string)sCode! != "0")
        {
            throw new InvalidOperationException($"OKX {sCode}: {first["sMsg"]}");
        }
        if ((string?)answer["code"] != "0")
        {
            throw new InvalidOperationException($"OKX {answer["code"]}: {answer["msg"]}");
        }
        return first!;
    }

    private static decimal Number(JsonNode? value) => decimal.Parse((string)value!, CultureInfo.InvariantCulture);
}
