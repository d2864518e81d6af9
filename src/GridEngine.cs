/*
 * Contract grid engine: places the grid's limit orders, then a background loop polls price and orders
 * every two seconds and answers each fill with the opposite order one level away. Events may be
 * raised from any thread.
 */
namespace OkxGridTrader;

public sealed class GridEngine : IAsyncDisposable
{
    private readonly string _baseUrl;
    /// <summary>
    /// Every order placed in a run, kept after it fills or is canceled, with Level as an index into
    /// _levels; StartAsync clears the list, and it only grows while the run lasts.
    /// </summary>
    private readonly List<GridOrder> _orders = new();
    private OkxRestClient? _client;
    private GridSettings _settings = null!;
    /// <summary>
    /// Holds count + 1 prices from LowerPrice to UpperPrice on the tick; buys never sit on the top
    /// level and sells never on level 0, so the Level + 1 and Level - 1 in PollAsync stay in range.
    /// </summary>
    private decimal[] _levels = [];
    private CancellationTokenSource? _loopCts;
    private Task? _loop;

    /// <summary>The exchange, as for the window's own client, unless a stand-in is named.</summary>
    public GridEngine(string baseUrl = "https://www.okx.com") => _baseUrl = baseUrl;

    public event Action<string>? Log;
    public event Action<string>? StatusChanged;
    public event Action<decimal>? PriceChanged;
    public event Action<IReadOnlyList<GridOrder>>? OrdersChanged;

    /// <summary>
    /// True from a successful start until EndLoopAsync clears the loop; a start that throws leaves
    /// it false.
    /// </summary>
    public bool IsRunning => _loop is not null;

    public async Task TestConnectionAsync(ApiCredentials credentials, string instrument, CancellationToken token)
    {
        // A client of its own, disposed on return, so no running engine is needed. The balance
        // call is signed and so tests the keys; if it throws, the price is never asked.
        using var client = new OkxRestClient(credentials, _baseUrl);
        Log?.Invoke($"账户连接成功 · 总权益 {await client.GetEquityAsync(token)}");
        Log?.Invoke($"{instrument} 最新价 {await client.GetLastPriceAsync(instrument, token)}");
    }

    public async Task StartAsync(ApiCredentials credentials, GridSettings settings, CancellationToken token)
    {
        // Size and leverage are the exchange's to refuse; the levels need these.
        if (settings.LowerPrice <= 0 || settings.LowerPrice >= settings.UpperPrice)
        {
            throw new InvalidOperationException("价格下限必须大于 0 且低于价格上限。");
        }
        if (settings.GridCount < 2)
        {
            throw new InvalidOperationException("网格数量不能少于 2。");
        }

        _settings = settings;
        _client = new OkxRestClient(credentials, _baseUrl);
        _orders.Clear();
        try
        {
            // Leverage is set before anything is placed, so a refusal here leaves no orders
            // behind.
            await _client.SetLeverageAsync(settings.Instrument, settings.Leverage, settings.MarginMode, token);
            var tick = await _client.GetTickSizeAsync(settings.Instrument, token);
            var price = await _client.GetLastPriceAsync(settings.Instrument, token);
            PriceChanged?.Invoke(price);
            var (low, high, count) = (settings.LowerPrice, settings.UpperPrice, settings.GridCount);
            // Arithmetic levels step by (high - low) / count, and geometric ones by the ratio
            // (high / low)^(1/count), worked in double. Each is divided by the tick, rounded to
            // even and multiplied back, so it lies on the tick: 58000 to 62000 in 4 gives 58000,
            // 59000, 60000, 61000, 62000.
            _levels = Enumerable.Range(0, count + 1).Select(i => Math.Round((settings.Geometric
                ? low * (decimal)Math.Pow((double)(high / low), (double)i / count)
                : low + (high - low) * i / count) / tick) * tick).ToArray();
            // The level nearest the price gets no order, with buys below it and sells above. At
            // 60000 on the grid above, level 2 stays empty; a price past either bound leaves that
            // end level empty. On a tie the lower level wins, as MinBy and IndexOf both take the
            // first match.
            var empty = Array.IndexOf(_levels, _levels.MinBy(level => Math.Abs(level - price)));
            for (var level = 0; level < _levels.Length; level++)
            {
                if (level != empty)
                {
                    await PlaceAsync(level, level < empty ? "buy" : "sell", token);
                }
            }
        }
        catch
        {
            // A failed start takes back what it placed and leaves the engine idle.
            await CancelActiveAsync();
            await DisposeAsync();
            throw;
        }

        OrdersChanged?.Invoke(_orders.ToArray());
        StatusChanged?.Invoke("运行中");
        _loopCts = new CancellationTokenSource();
        // The loop runs on the thread pool, so its events arrive off the caller's thread.
        _loop = Task.Run(() => RunAsync(_loopCts.Token));
    }

    public async Task StopAsync(bool cancelOrders)
    {
        if (_loop is null)
        {
            return;
        }
        // The loop ends first so that no poll places an order while the cancels run. The client is
        // disposed only after the cancels, since they need it; with cancelOrders false the orders
        // stay live on the exchange.
        await EndLoopAsync();
        if (cancelOrders)
        {
            await CancelActiveAsync();
        }
        await DisposeAsync();
        OrdersChanged?.Invoke(_orders.ToArray());
        StatusChanged?.Invoke("已停止");
    }

    public async ValueTask DisposeAsync()
    {
        await EndLoopAsync();
        _client?.Dispose();
        _client = null;
    }

    /// <summary>Awaited, not waited on: the loop's event handlers may need the caller's thread.</summary>
    private async Task EndLoopAsync()
    {
        if (_loop is null)
        {
            return;
        }
        // RunAsync swallows the cancellation this causes, so awaiting the loop ends without
        // throwing.
        _loopCts!.Cancel();
        await _loop;
        _loopCts.Dispose();
        _loop = null;
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The wait comes first, so the first poll is two seconds after the start. A
                // cancellation that does not come from this token, such as an HTTP timeout, falls
                // to the logging catch.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
                await PollAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // A failed pass is only logged; the next pass tries again.
                Log?.Invoke($"错误 · {ex.Message}");
            }
        }
    }

    private async Task PollAsync(CancellationToken token)
    {
        PriceChanged?.Invoke(await _client!.GetLastPriceAsync(_settings.Instrument, token));
        var changed = false;
        // Orders placed in this pass are appended and checked from the next one on.
        for (int i = 0, count = _orders.Count; i < count; i++)
        {
            var order = _orders[i];
            if (!order.IsActive())
            {
                continue;
            }
            // Only live or partly filled orders are asked; filled and canceled ones are settled.
            var state = await _client!.GetOrderStateAsync(_settings.Instrument, order.OrderId, token);
            if (state == order.State)
            {
                continue;
            }
            _orders[i] = order with { State = state };
            changed = true;
            // Only a full fill gets an answer, while partially_filled and canceled just update the
            // stored state. A buy filled at level 1 places a sell at level 2, and a sell filled at
            // level 3 a buy at level 2.
            if (state == "filled")
            {
                Log?.Invoke($"成交 · {order.Side} {order.Price}");
                await (order.Side == "buy" ? PlaceAsync(order.Level + 1, "sell", token) : PlaceAsync(order.Level - 1, "buy", token));
            }
        }
        if (changed)
        {
            OrdersChanged?.Invoke(_orders.ToArray());
        }
    }

    private async Task PlaceAsync(int level, string side, CancellationToken token)
    {
        // The order is recorded only once the exchange returns its id, so a refused placement
        // throws and adds nothing.
        var id = await _client!.PlaceLimitOrderAsync(_settings.Instrument, _settings.MarginMode, side, _levels[level], _settings.Size, token);
        _orders.Add(new GridOrder(level, side, _levels[level], _settings.Size, id, "live"));
        Log?.Invoke($"挂单 · {side} {_levels[level]} × {_settings.Size}");
    }

    private async Task CancelActiveAsync()
    {
        for (var i = 0; i < _orders.Count; i++)
        {
            var order = _orders[i];
            if (!order.IsActive())
            {
                continue;
            }
            try
            {
                // No token is passed, so no caller's cancellation cuts these cancels short.
                await _client!.CancelOrderAsync(_settings.Instrument, order.OrderId, CancellationToken.None);
                _orders[i] = order with { State = "canceled" };
                Log?.Invoke($"撤单 · {order.Side} {order.Price}");
            }
            catch (Exception ex)
            {
                // One failed cancel must not leave the rest live.
                Log?.Invoke($"撤单失败 · {order.OrderId} · {ex.Message}");
            }
        }
    }
}
