/*
 * Drives one window that swaps between panels (loading, terms, preflight, Bluetooth device choice,
 * country, pairing QR, idle, call) in response to events from the shared App.Bridge object. The
 * constructor subscribes to the bridge events, routes each through DispatchToUI, and then starts
 * the terms check. Once the terms are current or accepted, StartPreflight hands control to the
 * bridge, and its preflight, pair-state and call-state events pick the next panel. Button handlers
 * call into the bridge and show the loading panel until the next event arrives. A timer and the
 * call start time are shared between the call-state handler and the tick handler to show call
 * duration.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhoneAppBridge.Pairing;
using QRCoder;
using Microsoft.UI.Dispatching;
using Windows.Storage.Streams;

namespace PhoneAppBridge;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Once started, it keeps ticking until the call ends, but ticks change the text only while
    /// _callActiveAt has a value.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// UTC time the call became active. It is null before answer and after end, and then the tick
    /// handler leaves the timer text alone.
    /// </summary>
    private DateTime? _callActiveAt;

    public MainWindow()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) =>
        {
            if (_callActiveAt.HasValue)
            {
                var elapsed = DateTime.UtcNow - _callActiveAt.Value;
                // Minutes come from truncated TotalMinutes, so calls past an hour keep counting:
                // 75 min 5 s shows "75:05".
                TxtCallTimer.Text = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
            }
        };

        if (App.Bridge != null)
        {
            // Every handler goes through DispatchToUI, so controls are touched on the UI thread
            // whichever thread raises the event.
            App.Bridge.OnStatus += (_, m) => DispatchToUI(() => { TxtStatus.Text = m; });
            App.Bridge.OnPairStateChanged += (_, s) => DispatchToUI(() => UpdatePairState(s));
            App.Bridge.OnCallStateChanged += (_, s) => DispatchToUI(() => UpdateCallState(s));
            App.Bridge.OnPoolStateChanged += (_, ps) => DispatchToUI(() => UpdatePoolStateDisplay(ps));
            App.Bridge.OnPreflight += (_, r) => DispatchToUI(() => OnPreflightResult(r));
            App.Bridge.OnHfpDevicesEnumerated += (_, d) => DispatchToUI(() => RenderHfpDevices(d));
        }
        BtnPfSkipBluetooth.Visibility = Visibility.Collapsed;
        ShowPanel("Loading");
        _ = LoadTosAsync();
    }

    private void StartPreflight()
    {
        DispatchToUI(() => ShowPanel("Loading"));
        // The bridge continues with preflight and reports back through OnPreflight and
        // OnPairStateChanged.
        _ = App.Bridge?.ProceedAfterTosAsync();
    }

    private void OnPreflightResult(PreflightResult r)
    {
        // A passing preflight keeps the loading panel up, and the next pair-state event chooses
        // the following panel.
        if (r.Ok)
        {
            ShowPanel("Loading");
            return;
        }
        RenderPreflight(r);
        ShowPanel("Preflight");
    }

    private void RenderPreflight(PreflightResult r)
    {
        TxtPfPhone.Text = "Bluetooth phone (HFP): " + (r.PhoneConnected ? "OK" : "NOT CONNECTED");
        TxtPfPhoneDetail.Text = r.PhoneDetail;
        TxtPfAudio.Text = "Call audio device: " + (r.AudioReady ? "OK" : "UNAVAILABLE");
        TxtPfAudioDetail.Text = r.AudioDetail;
        // Re-enables the buttons that the retry and change-device handlers disable while their
        // request runs.
        BtnPfRetry.IsEnabled = true;
        BtnPfChangeDevice.IsEnabled = true;
        BtnPfSkipBluetooth.IsEnabled = false;
    }

    private void OnPreflightRetryClicked(object sender, RoutedEventArgs e)
    {
        // Stays disabled until RenderPreflight runs again on the next failing result.
        BtnPfRetry.IsEnabled = false;
        BtnPfSkipBluetooth.IsEnabled = false;
        ShowPanel("Loading");
        _ = App.Bridge?.RetryPreflightAsync();
    }

    /// <summary>
    /// Does not re-enable its own buttons. RenderPreflight does that if preflight fails again.
    /// </summary>
    private async void OnPreflightChangeDeviceClicked(object sender, RoutedEventArgs e)
    {
        BtnPfRetry.IsEnabled = false;
        BtnPfChangeDevice.IsEnabled = false;
        ShowPanel("Loading");
        if (App.Bridge != null)
            await App.Bridge.ShowHfpDeviceSelectionAsync(showRejectSame: true);
    }

    private async void OnChangeHfpDeviceClicked(object sender, RoutedEventArgs e)
    {
        BtnChangeHfpDevice.IsEnabled = false;
        ShowPanel("Loading");
        if (App.Bridge != null)
            await App.Bridge.ShowHfpDeviceSelectionAsync(showRejectSame: true);
        // Unlike the preflight variant, this handler restores its own button after the bridge call
        // returns.
        BtnChangeHfpDevice.IsEnabled = true;
    }

    private void OnPreflightSkipBluetoothClicked(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Rebuilds the device list and preselects the entry whose Id matches the bridge's selection,
    /// ignoring case. With no match or no selection, index 0 is used. For example, devices with Ids
    /// A, B, C and selection "b" give index 1.
    /// </summary>
    private void RenderHfpDevices(IReadOnlyList<PhoneAppBridge.Hfp.HfpDeviceInfo> devices)
    {
        CmbHfpDevice.Items.Clear();
        var selectedId = App.Bridge?.SelectedHfpDeviceId;
        int selectIndex = 0;
        for (var i = 0; i < devices.Count; i++)
        {
            CmbHfpDevice.Items.Add(devices[i]);
            if (!string.IsNullOrEmpty(selectedId)
                && string.Equals(devices[i].Id, selectedId, StringComparison.OrdinalIgnoreCase))
                selectIndex = i;
        }
        // Setting index 0 on an empty list would be out of range, so selection is skipped then.
        if (CmbHfpDevice.Items.Count > 0)
            CmbHfpDevice.SelectedIndex = selectIndex;
        BtnHfpConnect.IsEnabled = CmbHfpDevice.Items.Count > 0;
        BtnHfpRefresh.IsEnabled = true;
    }

    private async void OnHfpDeviceConnectClicked(object sender, RoutedEventArgs e)
    {
        // With nothing selected, for example an empty list, the click does nothing.
        if (CmbHfpDevice.SelectedItem is not PhoneAppBridge.Hfp.HfpDeviceInfo device) return;
        BtnHfpConnect.IsEnabled = false;
        BtnHfpRefresh.IsEnabled = false;
        ShowPanel("Loading");
        if (App.Bridge != null)
            await App.Bridge.SelectHfpDeviceAsync(device.Id);
    }

    private async void OnHfpDeviceRefreshClicked(object sender, RoutedEventArgs e)
    {
        BtnHfpRefresh.IsEnabled = false;
        if (App.Bridge != null)
            await App.Bridge.ShowHfpDeviceSelectionAsync(false);
    }

    /// <summary>
    /// Compares the locally stored accepted version with the server's current one. An empty server
    /// version or a match skips the terms and starts preflight. Otherwise the terms text is
    /// downloaded and shown, or the error message is shown in its place.
    /// </summary>
    private async Task LoadTosAsync()
    {
        var stored = LocalSettings.Get("tosVersion");
        var pair = new PairingService();
        var version = await pair.FetchTosVersionAsync();
        if (string.IsNullOrEmpty(version) || stored == version)
        {
            StartPreflight();
            return;
        }

        TxtTosVersion.Text = "Version " + version;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var body = await http.GetStringAsync(AppConfig.Endpoint("/legal/owner-terms.en.md"));
            DispatchToUI(() => { TxtTosBody.Text = body; ShowPanel("Tos"); });
        }
        catch (Exception ex)
        {
            DispatchToUI(() => { TxtTosBody.Text = "Failed to load Terms of Service: " + ex.Message; ShowPanel("Tos"); });
        }

        // Accept is enabled only while the checkbox is checked.
        ChkTos.Checked += (_, _) => BtnAcceptTos.IsEnabled = ChkTos.IsChecked ?? false;
        ChkTos.Unchecked += (_, _) => BtnAcceptTos.IsEnabled = false;
    }

    private async void OnAcceptTosClicked(object sender, RoutedEventArgs e)
    {
        var pair = new PairingService();
        // Fetches the version again instead of reusing the displayed one, and returns without
        // accepting if it comes back empty.
        var ver = await pair.FetchTosVersionAsync();
        if (string.IsNullOrEmpty(ver)) return;
        if (App.Bridge != null)
            await App.Bridge.AcceptOwnerTosAsync(ver);
        // Stored only after the bridge call, so the next launch's LoadTosAsync skips terms that
        // match.
        LocalSettings.Set("tosVersion", ver);
        ShowPanel("Loading");
        StartPreflight();
    }

    private async void OnUnpairClicked(object sender, RoutedEventArgs e)
    {
        // Clears the stored secret and country, so the next launch starts without them.
        LocalSettings.Set("deviceSecret", null);
        LocalSettings.Set("deviceCountry", null);
        // Yield moves the exit into a later continuation instead of running it inside the click
        // handler itself.
        await Task.Yield();
        Application.Current.Exit();
    }

    private void UpdatePairState(BridgePairState s)
    {
        // Maps bridge pair states to panels. States not listed leave the current panel in place.
        switch (s)
        {
            case BridgePairState.Loading:
            case BridgePairState.RequestingToken:
                ShowPanel("Loading");
                break;
            case BridgePairState.SelectHfpDevice:
                ShowPanel("HfpDevice");
                break;
            case BridgePairState.SelectCountry:
                ShowPanel("Country");
                // LoadCountriesAsync returns early once the list is filled, so re-entering this
                // state does not download again.
                _ = LoadCountriesAsync();
                break;
            case BridgePairState.WaitingForClaim:
                ShowPanel("Pair");
                RenderQr();
                break;
            case BridgePairState.Paired:
                ShowPanel("Idle");
                TxtPairedOwner.Text = "Paired with @" + (App.Bridge?.Owner?.Username ?? "—");
                TxtCountry.Text = "Country: " + (App.Bridge?.DeviceCountry ?? "—");
                var btName = App.Bridge?.BtDeviceName;
                TxtBtName.Text = "BT device: " + (string.IsNullOrEmpty(btName) ? "—" : btName);
                UpdatePoolStateDisplay(App.Bridge?.PoolState);
                break;
        }
    }

    /// <summary>
    /// Expects a JSON object with a "countries" array of objects with code and name fields. Each
    /// entry is added as "Name (CODE)", and a missing name falls back to the code. Any failure
    /// clears partial entries and shows the error as placeholder text.
    /// </summary>
    private async Task LoadCountriesAsync()
    {
        // After a failure the list is empty, so the next visit to the country state retries the
        // download.
        if (CmbCountry.Items.Count > 0) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var json = await http.GetStringAsync(AppConfig.Endpoint("/v1/countries"));
            using var doc = JsonDocument.Parse(json);
            foreach (var c in doc.RootElement.GetProperty("countries").EnumerateArray())
            {
                var code = c.GetProperty("code").GetString() ?? "";
                var name = c.GetProperty("name").GetString() ?? code;
                CmbCountry.Items.Add($"{name} ({code})");
            }
            if (CmbCountry.Items.Count > 0) CmbCountry.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            CmbCountry.Items.Clear();
            CmbCountry.PlaceholderText = $"Failed to load countries: {ex.Message}";
        }
    }

    private async void OnCountryContinueClicked(object sender, RoutedEventArgs e)
    {
        if (CmbCountry.SelectedItem is not string s) return;
        // Takes the text between the last '(' and the last ')'. For "France (FR)", lp=7 and rp=10,
        // so Substring(8, 2) gives "FR". Using the last pair keeps names that contain parentheses
        // working.
        var lp = s.LastIndexOf('(');
        var rp = s.LastIndexOf(')');
        // Items without a well-formed parenthesised pair at the end are ignored.
        if (lp < 0 || rp <= lp) return;
        var code = s.Substring(lp + 1, rp - lp - 1);
        BtnCountryContinue.IsEnabled = false;
        ShowPanel("Loading");
        if (App.Bridge != null)
            await App.Bridge.ConfirmCountryAsync(code);
        BtnCountryContinue.IsEnabled = true;
    }

    private void UpdateCallState(string state)
    {
        // Both lowercase and capitalised forms of active and ended are accepted, and other strings
        // are ignored.
        switch (state)
        {
            case "dialing":
            case "ringing":
                ShowPanel("Call");
                TxtCallState.Text = state;
                TxtCallTo.Text = "";
                TxtCallTimer.Text = "00:00";
                // The timer runs, but the text stays 00:00 until the active state sets
                // _callActiveAt.
                _timer.Start();
                break;
            case "active":
            case "Active":
                ShowPanel("Call");
                TxtCallState.Text = "active";
                // Counting starts at answer, not dialing, and each active event restarts the
                // count.
                _callActiveAt = DateTime.UtcNow;
                _timer.Start();
                break;
            case "ended":
            case "Ended":
                _timer.Stop();
                // Clearing the start time stops elapsed updates. The idle panel's pool banner is
                // then refreshed from the bridge's current state.
                _callActiveAt = null;
                ShowPanel("Idle");
                UpdatePoolStateDisplay(App.Bridge?.PoolState);
                break;
        }
    }

    private void UpdatePoolStateDisplay(PhoneAppBridge.Models.PoolStateInfo? ps)
    {
        // A null state or a ready pool shows only the ready banner.
        if (ps == null || ps.IsReady)
        {
            PoolStateBanner.Visibility = Visibility.Collapsed;
            PoolReadyBanner.Visibility = Visibility.Visible;
            return;
        }

        PoolReadyBanner.Visibility = Visibility.Collapsed;
        PoolStateBanner.Visibility = Visibility.Visible;

        // Both conditions are needed. PoolBlocked without an end time falls through to the
        // suspected banner.
        if (ps.PoolBlocked && ps.PoolBlockedUntil is { } until)
        {
            PoolStateBanner.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xF8, 0xD7, 0xDA));
            TxtPoolState.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x84, 0x20, 0x29));
            TxtPoolDetail.Foreground = TxtPoolState.Foreground;
            TxtPoolState.Text = "Blocked — not accepting calls";
            // The block end is shown converted to local time in the short general format.
            TxtPoolDetail.Text = $"Until {until.ToLocalTime():g}. Return to pool via Telegram Mini App after the block expires.";
            return;
        }

        PoolStateBanner.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xFF, 0xF3, 0xCD));
        TxtPoolState.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x66, 0x4D, 0x03));
        TxtPoolDetail.Foreground = TxtPoolState.Foreground;
        TxtPoolState.Text = "Suspected — not accepting calls";
        // The failure count appears only when it is above zero.
        TxtPoolDetail.Text = ps.SuspectedTodayCount > 0
            ? $"Failures today: {ps.SuspectedTodayCount}. Confirm return to pool in Telegram Mini App."
            : "Confirm return to pool in Telegram Mini App.";
    }

    /// <summary>
    /// Encodes the pair token as a PNG QR code at error correction level Q with 8 pixels per
    /// module. It also fills in the short code and device id. With no token, nothing changes.
    /// </summary>
    private void RenderQr()
    {
        if (App.Bridge?.PairToken == null) return;
        TxtShortCode.Text = App.Bridge.ShortCode ?? "";
        TxtDeviceId.Text = "Device ID: " + App.Bridge.DeviceId;
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(App.Bridge.PairToken, QRCodeGenerator.ECCLevel.Q);
        using var png = new PngByteQRCode(data);
        var bytes = png.GetGraphic(8, true);
        var bitmap = new BitmapImage();
        using (var stream = new InMemoryRandomAccessStreamWrapper(bytes))
            bitmap.SetSource(stream.Stream);
        ImgQr.Source = bitmap;
    }

    /// <summary>
    /// A known name leaves exactly one panel visible, and an unknown name hides all of them.
    /// </summary>
    private void ShowPanel(string name)
    {
        PanelLoading.Visibility = name == "Loading" ? Visibility.Visible : Visibility.Collapsed;
        PanelHfpDevice.Visibility = name == "HfpDevice" ? Visibility.Visible : Visibility.Collapsed;
        PanelPreflight.Visibility = name == "Preflight" ? Visibility.Visible : Visibility.Collapsed;
        PanelTos.Visibility = name == "Tos" ? Visibility.Visible : Visibility.Collapsed;
        PanelCountry.Visibility = name == "Country" ? Visibility.Visible : Visibility.Collapsed;
        PanelPair.Visibility = name == "Pair" ? Visibility.Visible : Visibility.Collapsed;
        PanelIdle.Visibility = name == "Idle" ? Visibility.Visible : Visibility.Collapsed;
        PanelCall.Visibility = name == "Call" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DispatchToUI(Action a)
    {
        // Runs inline when already on the UI thread, which keeps its order relative to the
        // surrounding code. Otherwise it queues at normal priority, and with no dispatcher queue
        // the action is dropped.
        if (DispatcherQueue?.HasThreadAccess == true)
        {
            a();
            return;
        }
        DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Normal, () => a());
    }
}
