/*
 * Stand-in for the OKX REST API v5, which can't be reached here: the calls OkxRestClient makes, in
 * memory, for one account whose key, secret and passphrase are set at start. POST /stub/price (stand-in
 * only) moves a price and fills the live orders it crosses. No positions, margin or order book.
 *   dotnet run --project stubs/OkxStub -- --urls http://127.0.0.1:5080 [--Key= --Secret= --Passphrase=]
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace OkxStub;

public static class StubServer
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var config = app.Configuration;
        var (key, secret, passphrase) = (config["Key"] ?? "stub-key", config["Secret"] ?? "stub-secret", config["Passphrase"] ?? "stub-passphrase");
        var instruments = new Dictionary<string, (decimal Last, decimal Tick)>
        {
            ["BTC-USDT-SWAP"] = (60000m, 0.1m),
        };
        var orders = new Dictionary<string, Order>();
        var gate = new SemaphoreSlim(1);

        IResult WithInstrument(string? instId, Func<(decimal Last, decimal Tick), IResult> answer) =>
            instId is not null && instruments.TryGetValue(instId, out var instrument) ? answer(instrument) : Error("51001", "Instrument ID does not exist");

        // One request at a time; private calls need the account's key, passphrase and signature.
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var request = context.Request;
                if (request.Path.StartsWithSegments("/api/v5/account") || request.Path.StartsWithSegments("/api/v5/trade"))
                {
                    request.EnableBuffering();
                    var body = await new StreamReader(request.Body).ReadToEndAsync();
                    request.Body.Position = 0;
                    var headers = request.Headers;
                    // Only key, passphrase and signature are checked here; OKX also rejects a
                    // request whose OK-ACCESS-TIMESTAMP is too far from its clock, which this stub
                    // never does.
                    var sign = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),
                        Encoding.UTF8.GetBytes($"{headers["OK-ACCESS-TIMESTAMP"]}{request.Method}{request.Path}{request.QueryString}{body}")));
                    var error = headers["OK-ACCESS-KEY"] != key ? Error("50111", "Invalid OK-ACCESS-KEY")
                        : headers["OK-ACCESS-PASSPHRASE"] != passphrase ? Error("50105", "Invalid OK-ACCESS-PASSPHRASE")
                        : headers["OK-ACCESS-SIGN"] != sign ? Error("50113", "Invalid Sign")
                        : null;
                    if (error is not null)
                    {
                        await error.ExecuteAsync(context);
                        return;
                    }
                }
                await next();
            }
            finally
            {
                gate.Release();
            }
        });

        app.MapGet("/api/v5/market/ticker", (string instId) =>
            WithInstrument(instId, instrument => Ok(new { instId, last = Text(instrument.Last) })));

        app.MapGet("/api/v5/public/instruments", (string instId) =>
            WithInstrument(instId, instrument => Ok(new { instId, tickSz = Text(instrument.Tick) })));

        // A fixed figure from configuration, 10000 by default, that no order changes; OKX reports
        // the account's actual equity.
        app.MapGet("/api/v5/account/balance", () => Ok(new { totalEq = config["Equity"] ?? "10000" }));

        app.MapPost("/api/v5/account/set-leverage", (LeverageRequest leverage) => WithInstrument(leverage.InstId, _ =>
            !int.TryParse(leverage.Lever, CultureInfo.InvariantCulture, out var lever) || lever is < 1 or > 125 ? Error("51000", "Parameter lever error")
            : leverage.MgnMode is not ("cross" or "isolated") ? Error("51000", "Parameter mgnMode error")
            : Ok(leverage)));

        app.MapPost("/api/v5/trade/order", (OrderRequest order) => WithInstrument(order.InstId, instrument =>
        {
            // A limit price must be positive and lie on the instrument's tick size.
            if (order.Side is not ("buy" or "sell") || order.OrdType != "limit" || !Positive(order.Px, out var px) || px % instrument.Tick != 0)
            {
                return OrderError("51000", "Parameter side or px error");
            }
            if (!Positive(order.Sz, out var sz))
            {
                return OrderError("51000", "Parameter sz error");
            }
            var id = (orders.Count + 1).ToString(CultureInfo.InvariantCulture);
            orders[id] = new Order(order.InstId!, order.Side, px, "live");
            return Ok(new { ordId = id, sCode = "0" });
        }));

        app.MapPost("/api/v5/trade/cancel-order", (CancelRequest cancel) =>
        {
            // Only live orders can be canceled here; OKX also cancels partially filled ones.
            if (cancel.OrdId is null || !orders.TryGetValue(cancel.OrdId, out var order) || order.InstId != cancel.InstId || order.State != "live")
            {
                return OrderError("51400", "Cancellation failed: the order is not live");
            }
            orders[cancel.OrdId] = order with { State = "canceled" };
            return Ok(new { ordId = cancel.OrdId, sCode = "0" });
        });

        app.MapGet("/api/v5/trade/order", (string instId, string ordId) =>
            orders.TryGetValue(ordId, out var order) && order.InstId == instId ? Ok(new { ordId, state = order.State }) : Error("51603", "Order does not exist"));

        // A live buy at or above the new price and a live sell at or below it are filled.
        app.MapPost("/stub/price", (PriceRequest move) => WithInstrument(move.InstId, instrument =>
        {
            if (!Positive(move.Last, out var last))
            {
                return Error("51000", "Parameter last error");
            }
            instruments[move.InstId!] = instrument with { Last = last };
            foreach (var (id, order) in orders.ToArray())
            {
                // Crossed orders go straight from live to filled, whole; OKX can also report
                // partially_filled.
                if (order.InstId == move.InstId && order.State == "live" && (order.Side == "buy" ? order.Px >= last : order.Px <= last))
                {
                    orders[id] = order with { State = "filled" };
                }
            }
            return Ok(move);
        }));
        return app;
    }

    private static IResult Ok(object item) => Results.Json(new { code = "0", msg = "", data = new[] { item } });

    private static IResult Error(string code, string msg) => Results.Json(new { code, msg, data = Array.Empty<object>() });

    /// <summary>Order calls fail as OKX's do: code "1", the reason in the item's sCode and sMsg.</summary>
    private static IResult OrderError(string sCode, string sMsg) => Results.Json(new { code = "1", msg = "", data = new[] { new { sCode, sMsg } } });

    private static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    private static bool Positive(string? text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value > 0;

    private sealed record Order(string InstId, string Side, decimal Px, string State);
    private sealed record LeverageRequest(string? InstId, string? Lever, string? MgnMode);
    private sealed record OrderRequest(string? InstId, string? Side, string? OrdType, string? Px, string? Sz);
    private sealed record CancelRequest(string? InstId, string? OrdId);
    private sealed record PriceRequest(string? InstId, string? Last);
}
