/*
 * Code-behind for the grid trader's main window. It reads credentials and grid settings from the
 * form and hands them to a GridEngine to start, stop or test the grid. The engine's log, status,
 * price and order events are moved onto the UI thread to refresh the view. While the engine is
 * idle, a separate client polls the last price every two seconds. Closing while the engine runs is
 * a two-pass process: confirm, stop the engine, then close again and release the timers, client
 * and token.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace OkxGridTrader;

public partial class MainWindow : Window
{
    private readonly GridEngine _engine = new();
    /// <summary>
    /// Used only for idle-time quote polling through GetLastPriceAsync, and disposed when the
    /// window closes.
    /// </summary>
    private readonly OkxRestClient _marketClient = new(new ApiCredentials("", "", "", true), "https://www.okx.com");
    private readonly ObservableCollection<GridOrder> _orders = new();
    private readonly System.Windows.Threading.DispatcherTimer _runtimeTimer;
    private readonly System.Windows.Threading.DispatcherTimer _marketTimer;
    /// <summary>
    /// Cancelled on close so that an in-flight quote request ends and later ticks return early.
    /// </summary>
    private readonly CancellationTokenSource _windowCts = new();
    private DateTime? _startedAt;
    private bool _allowClose;
    private bool _quoteBusy;
    private bool _disposed;

    public MainWindow()
    {
        InitializeComponent();
        OrdersGrid.ItemsSource = _orders;
        // Dispatcher.Invoke runs each handler on the UI thread, so the engine may raise these
        // events from any thread.
        _engine.Log += message => Dispatcher.Invoke(() => AddLog(message));
        _engine.StatusChanged += status => Dispatcher.Invoke(() => SetStatus(status));
        // The instrument is read from the box, which stays disabled while the engine runs, so it
        // matches the running grid.
        _engine.PriceChanged += price => Dispatcher.Invoke(() => ShowMarketPrice(price, InstrumentBox.Text.Trim().ToUpperInvariant()));
        _engine.OrdersChanged += orders => Dispatcher.Invoke(() => RefreshOrders(orders));
        _runtimeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _runtimeTimer.Tick += (_, _) => RuntimeText.Text = _startedAt is null ? "00:00:00" : (DateTime.Now - _startedAt.Value).ToString(@"hh\:mm\:ss");
        _marketTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Ticks can overlap a slow request; RefreshMarketPriceAsync drops them through _quoteBusy.
        _marketTimer.Tick += async (_, _) => await RefreshMarketPriceAsync();
        Loaded += async (_, _) =>
        {
            // Fetches one quote right away, so the price appears before the first two-second tick.
            await RefreshMarketPriceAsync();
            _marketTimer.Start();
        };
        InstrumentBox.TextChanged += async (_, _) =>
        {
            // TextChanged can fire before the window has loaded; while running, prices come from
            // the engine instead.
            if (IsLoaded && !_engine.IsRunning)
            {
                await RefreshMarketPriceAsync();
            }
        };
        AddLog("程序已就绪 · 当前默认为 OKX 模拟盘");
    }

    /// <summary>
    /// Key and secret are trimmed, but the passphrase is passed exactly as typed; an indeterminate
    /// checkbox counts as not simulated.
    /// </summary>
    private ApiCredentials ReadCredentials() => new(
        ApiKeyBox.Password.Trim(),
        SecretBox.Password.Trim(),
        PassphraseBox.Password,
        SimulatedBox.IsChecked == true);

    /// <summary>
    /// Fields are parsed in argument order, and the first bad one throws InvalidOperationException
    /// naming that field, which Start_Click catches and shows.
    /// </summary>
    private GridSettings ReadSettings()
    {
        // Assumes a ComboBoxItem is selected; a missing Tag falls back to "cross".
        var marginMode = ((ComboBoxItem)MarginModeBox.SelectedItem).Tag?.ToString() ?? "cross";
        // Only a Tag equal to "geometric" sets the flag; any other Tag leaves it false.
        var geometric = ((ComboBoxItem)GridTypeBox.SelectedItem).Tag?.ToString() == "geometric";
        return new GridSettings(
            InstrumentBox.Text.Trim().ToUpperInvariant(),
            ParseDecimal(LowerBox.Text, "价格下限"),
            ParseDecimal(UpperBox.Text, "价格上限"),
            ParseInt(GridCountBox.Text, "网格数量"),
            ParseDecimal(SizeBox.Text, "每格数量"),
            marginMode,
            ParseInt(LeverageBox.Text, "杠杆倍数"),
            geometric,
            SimulatedBox.IsChecked == true);
    }

    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        await RunButtonActionAsync(TestButton, async () =>
        {
            SetStatus("连接中");
            // Not cancellable; RunButtonActionAsync disables the button and reports any failure.
            await _engine.TestConnectionAsync(ReadCredentials(), InstrumentBox.Text.Trim().ToUpperInvariant(), CancellationToken.None);
            SetStatus("连接成功");
        });
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Start_Click is async void, so every exception must be caught here or it would escape to
        // the dispatcher.
        try
        {
            var credentials = ReadCredentials();
            var settings = ReadSettings();
            // Live mode needs an explicit Yes, and the dialog defaults to No; simulated mode skips
            // the prompt.
            if (!settings.Simulated && MessageBox.Show("你即将启动 OKX 实盘合约网格，程序会立即批量挂单。确认继续？", "实盘交易确认", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // Inputs are locked before the await so that settings cannot be edited while the start
            // is in progress.
            ToggleInputs(false);
            // N0 rounds to whole numbers with the current culture, e.g. 58000.4 and 62000 show as
            // "58,000 — 62,000" under en-US.
            RangeText.Text = $"{settings.LowerPrice:N0} — {settings.UpperPrice:N0}";
            await _engine.StartAsync(credentials, settings, CancellationToken.None);
            // The runtime clock and the Stop button are enabled only once StartAsync has returned
            // without throwing.
            _startedAt = DateTime.Now;
            _runtimeTimer.Start();
            StopButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ToggleInputs(true);
            StopButton.IsEnabled = false;
            SetStatus("启动失败");
            AddLog($"错误 · {ex.Message}");
            MessageBox.Show(ex.Message, "无法启动网格", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("停止后会撤销本程序当前活动委托，但不会自动平仓。是否继续？", "停止网格", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Disabled before the await so that a second click cannot start another stop.
        StopButton.IsEnabled = false;
        try
        {
            await _engine.StopAsync(true);
        }
        finally
        {
            // The finally block unlocks the inputs even if StopAsync throws; the Stop button stays
            // disabled until the next successful start.
            _runtimeTimer.Stop();
            ToggleInputs(true);
        }
    }

    private async Task RunButtonActionAsync(System.Windows.Controls.Button button, Func<Task> action)
    {
        button.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The status always reads as a connection failure, which fits the only caller, the
            // connection test.
            SetStatus("连接失败");
            AddLog($"错误 · {ex.Message}");
            MessageBox.Show(ex.Message, "操作失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void ToggleInputs(bool enabled)
    {
        StartButton.IsEnabled = enabled;
        TestButton.IsEnabled = enabled;
        InstrumentBox.IsEnabled = enabled;
        LowerBox.IsEnabled = enabled;
        UpperBox.IsEnabled = enabled;
        GridCountBox.IsEnabled = enabled;
        SizeBox.IsEnabled = enabled;
        MarginModeBox.IsEnabled = enabled;
        LeverageBox.IsEnabled = enabled;
        GridTypeBox.IsEnabled = enabled;
        SimulatedBox.IsEnabled = enabled;
    }

    private void RefreshOrders(IReadOnlyList<GridOrder> orders)
    {
        // The whole list is replaced on every update instead of being merged.
        _orders.Clear();
        foreach (var order in orders)
        {
            _orders.Add(order);
        }

        // For example, 3 "live", 1 "partially_filled" and 2 "filled" orders give 4 active.
        var active = orders.Count(o => o.IsActive());
        ActiveOrdersText.Text = active.ToString();
        OrderHintText.Text = $"  {active} 个活动委托";
    }

    private void AddLog(string message)
    {
        // Newest entries go on top; once there are more than 150, the oldest are dropped from the
        // bottom.
        LogList.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
        while (LogList.Items.Count > 150)
        {
            LogList.Items.RemoveAt(LogList.Items.Count - 1);
        }
    }

    private void SetStatus(string status)
    {
        StatusText.Text = status;
        // The two success statuses get one brush, any status containing the failure word gets a
        // second, and all others get a third.
        StatusDot.Fill = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(status == "运行中" || status == "连接成功" ? "#27D7A1" : status.Contains("失败") ? "#FF5C7C" : "#F4B942")!);
    }

    private void ModeChanged(object sender, RoutedEventArgs e)
    {
        // Can run while the XAML is still loading the checkbox state, before ModeBadge has been
        // assigned.
        if (ModeBadge is null)
        {
            return;
        }

        var simulated = SimulatedBox.IsChecked == true;
        ModeBadge.Text = simulated ? "SIMULATED · 模拟盘" : "LIVE · 实盘";
        ModeBadge.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(simulated ? "#FFD66B" : "#FF7892")!);
    }

    private void Contact_Click(object sender, RoutedEventArgs e)
    {
        new ContactWindow { Owner = this }.ShowDialog();
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the system's default handler; any failure is
            // shown rather than thrown.
            Process.Start(new ProcessStartInfo("https://vendor-site.example") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法打开官网", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task RefreshMarketPriceAsync()
    {
        // Skips when a request is already pending, while the engine supplies prices through
        // PriceChanged, or after the window has begun closing.
        if (_quoteBusy || _engine.IsRunning || _windowCts.IsCancellationRequested)
        {
            return;
        }
        var instrument = InstrumentBox.Text.Trim().ToUpperInvariant();
        // Only instruments ending in "-SWAP" are queried; anything else shows a hint and makes no
        // request.
        if (!instrument.EndsWith("-SWAP", StringComparison.OrdinalIgnoreCase))
        {
            QuoteStatusText.Text = "请输入有效的 SWAP 合约";
            return;
        }

        _quoteBusy = true;
        try
        {
            var price = await _marketClient.GetLastPriceAsync(instrument, _windowCts.Token);
            ShowMarketPrice(price, instrument);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // The last shown price is kept, and the next timer tick tries again.
            QuoteStatusText.Text = $"{instrument} · 行情重连中";
            QuoteStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F4B942")!);
        }
        finally
        {
            _quoteBusy = false;
        }
    }

    private void ShowMarketPrice(decimal price, string instrument)
    {
        // Invariant N2, e.g. 61234.5 becomes "61,234.50" whatever the system culture.
        LastPriceText.Text = price.ToString("N2", CultureInfo.InvariantCulture);
        QuoteStatusText.Text = $"{instrument} · {DateTime.Now:HH:mm:ss} 实时刷新";
        QuoteStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#27D7A1")!);
    }

    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_engine.IsRunning && !_allowClose)
        {
            // Cancel has to be set before the first await, because the window reads it when this
            // method returns; the real close happens later through Close().
            e.Cancel = true;
            if (MessageBox.Show("网格仍在运行。关闭程序将尝试撤销活动委托，但不会平仓。确认关闭？", "确认退出", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // Blocks further input while StopAsync cancels the orders.
            IsEnabled = false;
            await _engine.StopAsync(true);
            _allowClose = true;
            // Runs OnClosing again with _allowClose set, which skips the prompt and goes on to
            // cleanup.
            Close();
            return;
        }

        if (!_engine.IsRunning)
        {
            await _engine.DisposeAsync();
        }

        // Guards against running the cleanup twice if OnClosing is entered again.
        if (!_disposed)
        {
            _disposed = true;
            _marketTimer.Stop();
            // Cancelled before Dispose so that a pending quote request ends with
            // OperationCanceledException and not an error about a disposed object.
            _windowCts.Cancel();
            _marketClient.Dispose();
            _windowCts.Dispose();
        }
        base.OnClosing(e);
    }

    private static decimal ParseDecimal(string text, string name)
    {
        // Invariant culture, without group separators, is tried first, so a dot is always the
        // decimal point; a comma is read only by the current culture, when that parse fails.
        if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
            !decimal.TryParse(text, out value))
        {
            throw new InvalidOperationException($"{name}格式不正确。");
        }
        return value;
    }

    private static int ParseInt(string text, string name)
    {
        // Uses the current culture and the default integer style, so text such as "10.0", an empty
        // box or a value beyond Int32 fails.
        if (!int.TryParse(text, out var value))
        {
            throw new InvalidOperationException($"{name}格式不正确。");
        }
        return value;
    }
}
