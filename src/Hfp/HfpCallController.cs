using Windows.ApplicationModel.Calls;
using Windows.Devices.Enumeration;

namespace PhoneAppBridge.Hfp;

/// <summary>
/// Drives the Windows.ApplicationModel.Calls PhoneLine API to use a paired
/// Bluetooth phone as the host for HFP calls.
///
/// Lifecycle:
/// <list type="number">
/// <item><description><see cref="EnumerateDevicesAsync"/> lists every paired phone
/// exposing an HFP transport, so the UI can offer a choice.</description></item>
/// <item><description><see cref="StartAsync"/> must be called once before
/// <see cref="Dial"/> will work. Pass a device id (from
/// <see cref="EnumerateDevicesAsync"/>) to target a specific phone; with no
/// arguments it falls back to the first device that is not a headset/speaker.
/// It also subscribes to <see cref="PhoneLine.LineChanged"/>.</description></item>
/// <item><description><see cref="StartCallMonitor"/> polls <see cref="PhoneLine.CanDial"/>
/// and reports changes as status messages.</description></item>
/// <item><description><see cref="HangupAsync"/> drops the Hands-Free link
/// (<see cref="PhoneLineTransportDevice.UnregisterApp"/>) and sends AT+CHUP.</description></item>
/// </list>
///
/// Events fire on the thread that received the platform callback; subscribers must
/// marshal to the UI thread themselves.
/// </summary>
public sealed class HfpCallController : IDisposable
{
    private PhoneLineTransportDevice?   _transport;
    private PhoneLine?                  _phoneLine;
    private PhoneCallStore?             _store;
    private Guid                        _activeLineId;
    private string?                     _selectedDeviceId;

    public HfpCallController() { }

    public event EventHandler<HfpCallStateChangedEventArgs>? CallStateChanged;
    public event EventHandler<string>? StatusMessage;

    private void RaiseStatus(string msg) => StatusMessage?.Invoke(this, msg);

    /// <summary>Bluetooth container id of the phone device (set after StartAsync). Passed to
    /// <see cref="HfpAtHangup"/> when hanging up.</summary>
    public string? BtContainerId { get; private set; }

    /// <summary>The Bluetooth friendly name of the connected phone (set after StartAsync).</summary>
    public string BtDeviceName { get; private set; } = "";

    /// <summary>Device id of the Bluetooth phone this controller is (or last was) connected to; null if none has been selected.</summary>
    public string? SelectedDeviceId => _selectedDeviceId;

    private CancellationTokenSource? _monitorCts;
    private bool _disposed;

    /// <summary>True once <see cref="StartAsync"/> has resolved a live default line.</summary>
    public bool HasPhoneLine => _phoneLine is not null;

    /// <summary>Last human-readable failure from <see cref="StartAsync"/>, or null if it succeeded.
    /// Surfaced to the UI so the cause (unpaired phone, lost access, no HF headset) is explained.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Enumerates every paired phone exposing an HFP (PhoneLine) transport so the
    /// caller can offer a device picker before <see cref="StartAsync"/>.
    /// Returns an empty list when no such device is found.
    /// </summary>
    public async Task<IReadOnlyList<HfpDeviceInfo>> EnumerateDevicesAsync()
    {
        var result = new List<HfpDeviceInfo>();
        try
        {
            var infos = await DeviceInformation.FindAllAsync(PhoneLineTransportDevice.GetDeviceSelector());
            foreach (var info in infos)
                result.Add(new HfpDeviceInfo(info.Id, info.Name));
        }
        catch (Exception ex)
        {
            // Failures yield the same empty list as finding no device; only this status message
            // tells them apart.
            StatusMessage?.Invoke(this, "HFP: enumerating devices failed: " + ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Requests PhoneLine access, selects a paired Bluetooth phone exposing an
    /// HFP transport (see <see cref="EnumerateDevicesAsync"/>), and obtains its
    /// default PhoneLine.
    /// </summary>
    /// <param name="deviceId">
    /// <see cref="DeviceInformation.Id"/> of the phone to connect to, taken from
    /// <see cref="EnumerateDevicesAsync"/>. When null the first device that is not a
    /// headset/speaker is used; when it is no longer present the start fails.
    /// </param>
    /// <returns>True on success; false if no suitable device/line was found
    /// (e.g. no phone paired/HFP unavailable, or another app such as Phone Link
    /// already holds the transport).</returns>
    public async Task<bool> StartAsync(string? deviceId = null)
    {
        // Reuse an already-active connection to the same phone — avoids tearing down and
        // re-establishing the HFP connection unnecessarily.
        if (_phoneLine != null &&
            (deviceId == null || string.Equals(deviceId, _selectedDeviceId, StringComparison.OrdinalIgnoreCase)))
        {
            // A null deviceId means keep whatever phone is connected, so it never forces a switch.
            // An id that differs falls through to the teardown below.
            return true;
        }

        // Switching phones — release the existing transport before connecting to the new one.
        if (_phoneLine != null || _transport != null)
        {
            // UnregisterApp must come before ResetConnection, which nulls _transport and leaves
            // nothing to release. Failures are swallowed so a stale transport cannot block
            // connecting to the new phone.
            try { _transport?.UnregisterApp(); } catch { }
            ResetConnection();
        }

        // Cleared only after the reuse shortcut. Every false return below sets it first, and the
        // unresolved-line path sets it while still returning true.
        LastError = null;

        try
        {
            StatusMessage?.Invoke(this, "HFP: requesting PhoneCallStore…");
            _store = await PhoneCallManager.RequestStoreAsync();

            StatusMessage?.Invoke(this, "HFP: enumerating transport devices…");
            var hfpDevices = await DeviceInformation.FindAllAsync(
                PhoneLineTransportDevice.GetDeviceSelector());

            if (hfpDevices.Count == 0)
            {
                LastError = "No Bluetooth phone connected via HFP. Pair the phone and enable " +
                            "the 'Phone calls' / Hands-Free profile.";
                StatusMessage?.Invoke(this, LastError);
                return false;
            }

            // Honour an explicit user selection when it still resolves to a device; otherwise
            // prefer the first device that is not a headset/speaker.
            DeviceInformation? info = null;
            if (!string.IsNullOrEmpty(deviceId))
            {
                foreach (var d in hfpDevices)
                {
                    // Same ordinal ignore-case rule as the reuse check, so ids differing only in
                    // case name the same device.
                    if (string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        info = d;
                        break;
                    }
                }
                // An explicit id that has vanished fails instead of falling back, so a different
                // phone is never silently substituted.
                if (info == null)
                {
                    LastError = "The selected Bluetooth device is no longer available. Pick another device.";
                    StatusMessage?.Invoke(this, LastError);
                    return false;
                }
            }
            else
            {
                // Seeding with the first entry guarantees a pick even when every name matches. For
                // example, "Car Speaker", "Phone" gives "Phone"; "Headset A", "Speaker B" gives
                // "Headset A".
                info = hfpDevices[0];
                foreach (var d in hfpDevices)
                {
                    if (!d.Name.Contains("Headset", StringComparison.OrdinalIgnoreCase) &&
                        !d.Name.Contains("Speaker", StringComparison.OrdinalIgnoreCase))
                    {
                        info = d;
                        break;
                    }
                }
            }

            // These fields are set before access and connect succeed. If a later step returns
            // false, _transport and _selectedDeviceId stay set while _phoneLine is null, so the
            // next StartAsync goes through the release-and-reset branch.
            _transport = PhoneLineTransportDevice.FromId(info.Id);
            BtDeviceName = info.Name;
            _selectedDeviceId = info.Id;

            // Record the Bluetooth container id of the phone, used later for AT+CHUP.
            BtContainerId = await TryGetContainerIdAsync(info.Id);
            StatusMessage?.Invoke(this, $"HFP: phone Bluetooth container id = {BtContainerId ?? "<unknown>"}");

            StatusMessage?.Invoke(this, "HFP: enabling Hands-Free Bluetooth service…");
            // The result is only logged; a false result does not stop the start.
            var hfpServiceEnabled = BluetoothServiceEnabler.TryEnableHandsFree(BtDeviceName);
            StatusMessage?.Invoke(this, $"HFP: Hands-Free Bluetooth service enable result: {(hfpServiceEnabled ? "OK" : "not enabled (expected for phones; not required for HFP audio)")}");

            StatusMessage?.Invoke(this, "HFP: requesting device access…");

            DeviceAccessStatus access;
            try
            {
                access = await _transport.RequestAccessAsync();
            }
            catch (Exception ex)
            {
                LastError =
                    $"HFP RequestAccessAsync threw hr=0x{ex.HResult:X8}. " +
                    "The PhoneLineTransportDevice API is restricted on this OS (Windows 11 22H2+). " +
                    "See README 'HFP availability'.";
                StatusMessage?.Invoke(this, LastError);
                return false;
            }
            StatusMessage?.Invoke(this, $"HFP access status: {access}");
            if (access != DeviceAccessStatus.Allowed)
            {
                LastError =
                    $"HFP access {access}. On Windows 11 22H2+ this API is blocked by system policy. " +
                    "Use Windows 10 21H2 / LTSC 2021, or apply the HFP unlock workaround " +
                    "(see README 'HFP availability').";
                StatusMessage?.Invoke(this, LastError);
                return false;
            }

            // This registration is undone by UnregisterApp in HangupAsync, Dispose and the
            // phone-switch branch.
            _transport.RegisterApp();
            StatusMessage?.Invoke(this, $"HFP: connecting transport '{BtDeviceName}'…");
            var connected = await _transport.ConnectAsync();
            if (!connected)
            {
                LastError = $"Failed to connect HFP transport '{BtDeviceName}'. " +
                            "If another app (e.g. Phone Link) already registered the phone, unpair it first.";
                StatusMessage?.Invoke(this, LastError);
                return false;
            }

            StatusMessage?.Invoke(this, "HFP: getting default line…");
            try
            {
                _activeLineId = await _store.GetDefaultLineAsync();
            }
            catch (Exception ex)
            {
                LastError = $"HFP transport '{BtDeviceName}' connected, but no default line yet " +
                            $"(hr=0x{ex.HResult:X8}). Make sure the 'Phone calls' profile is enabled on the phone.";
                StatusMessage?.Invoke(this, LastError);
                return false;
            }
            // This may resolve to null. StartAsync then still returns true but HasPhoneLine is
            // false, so callers should check HasPhoneLine before Dial rather than rely on the
            // return value.
            _phoneLine = await PhoneLine.FromIdAsync(_activeLineId);

            if (_phoneLine is not null)
            {
                _phoneLine.LineChanged += OnLineChanged;
            }
            else
            {
                LastError = $"HFP transport '{BtDeviceName}' connected, but no PhoneLine resolved " +
                            $"for default line {_activeLineId}. Dialing will be unavailable.";
                StatusMessage?.Invoke(this, LastError);
            }

            StatusMessage?.Invoke(this,
                $"HFP connected to {BtDeviceName} (phoneLine={(_phoneLine is not null ? "ready" : "null")})");
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            LastError =
                "Access to the HFP phone API is denied (0x80070005). " +
                "On Windows 11 22H2+ this API is restricted by Microsoft to the system Phone Link app. " +
                "Use Windows 10 21H2 / LTSC 2021, or apply the documented HFP unlock workaround.";
            StatusMessage?.Invoke(this, $"HFP start failed: UnauthorizedAccessException hr=0x{ex.HResult:X8}. {LastError}");
            return false;
        }
        catch (Exception ex)
        {
            // An empty message is replaced so LastError never ends in a bare hr code.
            var msg = string.IsNullOrWhiteSpace(ex.Message) ? "(no message)" : ex.Message;
            LastError = $"HFP start failed: {ex.GetType().Name} hr=0x{ex.HResult:X8} {msg}";
            StatusMessage?.Invoke(this, $"HFP start failed: {ex.GetType().FullName} hr=0x{ex.HResult:X8} msg={msg}");
            return false;
        }
    }
    /// <summary>
    /// Asks the paired phone to place an outgoing call to <paramref name="e164Number"/>
    /// through <see cref="PhoneLine.Dial"/> on the line resolved by <see cref="StartAsync"/>.
    /// Returns false when no line is available or the dial throws.
    /// </summary>
    public bool Dial(string e164Number)
    {
        // True only means PhoneLine.Dial did not throw, not that a call was placed.
        if (_phoneLine is null)
        {
            StatusMessage?.Invoke(this, "PhoneLine unavailable; cannot dial.");
            return false;
        }

        try
        {
            _phoneLine.Dial(e164Number, "PhoneAppBridge call");
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke(this, $"Dial failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Starts polling <see cref="PhoneLine.CanDial"/> once a second and reports
    /// each change as a status message.
    /// </summary>
    public void StartCallMonitor()
    {
        // Stopping first means repeated calls never leave two loops running on separate tokens.
        StopCallMonitor();
        if (_phoneLine is null) return;

        _monitorCts = new CancellationTokenSource();
        // The loop catches its own exceptions, so the discarded task does not fault unobserved.
        _ = MonitorLoopAsync(_monitorCts.Token);
    }

    /// <summary>Stops the call monitor previously started by <see cref="StartCallMonitor"/>.</summary>
    public void StopCallMonitor()
    {
        // Cancel is wrapped so Dispose and the null reset still run if it throws.
        try { _monitorCts?.Cancel(); } catch { }
        _monitorCts?.Dispose();
        _monitorCts = null;
    }

    private async Task MonitorLoopAsync(CancellationToken ct)
    {
        // Starts as null so the first poll always reports, whether CanDial is true or false.
        bool? lastCanDial = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                bool canDial;
                try
                {
                    // The line is re-resolved every poll from _activeLineId; a null line counts as
                    // cannot dial.
                    var line = await PhoneLine.FromIdAsync(_activeLineId);
                    canDial = line?.CanDial ?? false;
                }
                catch (Exception ex)
                {
                    StatusMessage?.Invoke(this, $"HFP monitor poll failed: {ex.Message}");
                    // Waiting here too keeps a failing poll at one retry per second instead of
                    // spinning. Cancellation during the wait exits through
                    // OperationCanceledException.
                    await Task.Delay(1000, ct);
                    continue;
                }

                if (lastCanDial != canDial)
                {
                    StatusMessage?.Invoke(this, $"HFP line poll: CanDial={canDial}");
                    lastCanDial = canDial;
                }

                await Task.Delay(1000, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusMessage?.Invoke(this, $"HFP monitor error: {ex.Message}"); }
    }

    /// <summary>
    /// Resets the per-connection fields, stops the call monitor and unsubscribes from
    /// line changes. Called by <see cref="HangupAsync"/> and by <see cref="StartAsync"/>
    /// when the user switches to a different phone.
    /// </summary>
    private void ResetConnection()
    {
        StopCallMonitor();
        try
        {
            // Unsubscription is wrapped so the fields below are cleared even if it throws.
            if (_phoneLine != null)
                _phoneLine.LineChanged -= OnLineChanged;
        }
        catch { }
        _phoneLine = null;
        _transport = null;
        _store = null;
        _activeLineId = Guid.Empty;
        BtDeviceName = "";
        BtContainerId = null;
        _selectedDeviceId = null;
    }

    /// <summary>
    /// Hangs up the active HFP call: drops the Hands-Free link with
    /// PhoneLineTransportDevice.UnregisterApp(), then sends AT+CHUP to the phone
    /// (HfpAtHangup) and finally resets the connection.
    /// </summary>
    public async Task HangupAsync()
    {
        StatusMessage?.Invoke(this, $"HFP: hanging up — dropping Hands-Free link to {(string.IsNullOrEmpty(BtDeviceName) ? "phone" : BtDeviceName)}.");

        // Capture identifiers before the connection is reset.
        var containerId = BtContainerId;
        var deviceName  = BtDeviceName;

        // Drop the Hands-Free link so the phone drops the call.
        try
        {
            // UnregisterApp comes before AT+CHUP. A failure here is only reported, and the hangup
            // continues.
            _transport?.UnregisterApp();
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke(this, $"HFP: UnregisterApp during hangup failed: {ex.Message}");
        }

        // Give the HF link a brief moment to tear down before sending AT+CHUP.
        await Task.Delay(250);

        // Send AT+CHUP to the phone so it releases the call.
        try
        {
            // Together with the 250 ms above, about 850 ms pass between UnregisterApp and the
            // AT+CHUP attempt.
            await Task.Delay(600);
            // containerId may be null when it could not be read at start. It is passed on as is.
            var chupOk = await HfpAtHangup.TrySendChupAsync(containerId, deviceName, msg => StatusMessage?.Invoke(this, msg));
            if (!chupOk)
            {
                StatusMessage?.Invoke(this, "HFP: AT+CHUP not confirmed; relying on the dropped HF link to end the call.");
            }
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke(this, $"HFP: AT+CHUP attempt failed: {ex.Message}");
        }

        // Runs even when both hangup attempts failed. Afterwards HasPhoneLine is false and
        // StartAsync must be called again before Dial.
        ResetConnection();
    }

    /// <summary>
    /// Obtains the local line number of the connected phone.
    /// Currently unavailable — see README "HFP availability".
    /// </summary>
    public Task<string?> TryGetSubscriberNumberAsync()
    {
        // There is no public surface to query the phone's own number, so this
        // always returns null.
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Obtains the Bluetooth container id of the device behind
    /// <paramref name="deviceId"/>, formatted as a Guid string, or null when it
    /// cannot be read.
    /// </summary>
    private static async Task<string?> TryGetContainerIdAsync(string deviceId)
    {
        try
        {
            var info = await DeviceInformation.CreateFromIdAsync(
                deviceId, new[] { "System.Devices.ContainerId" });
            if (info?.Properties != null
                && info.Properties.TryGetValue("System.Devices.ContainerId", out var cv)
                && cv is Guid g)
            {
                // "D" gives the hyphenated form without braces.
                return g.ToString("D");
            }
        }
        catch { /* ignore, container id unavailable */ }
        return null;
    }

    /// <summary>
    /// Async void is needed to match the LineChanged handler signature. The catch-all matters
    /// because an exception escaping an async void method is rethrown on the captured context and
    /// can end the process. The line is re-resolved from sender.Id, and a null result counts as
    /// CanDial=false.
    /// </summary>
    private async void OnLineChanged(PhoneLine sender, object e)
    {
        try
        {
            var line = await PhoneLine.FromIdAsync(sender.Id);
            bool canDial = line?.CanDial ?? false;

            StatusMessage?.Invoke(this, $"HFP LineChanged: CanDial={canDial}");

            // CanDial == true is reported as Idle, CanDial == false as Ended.
            CallStateChanged?.Invoke(this, new HfpCallStateChangedEventArgs(
                canDial ? HfpCallState.Idle : HfpCallState.Ended, null));
        }
        catch
        {
            // Swallow monitor exceptions; the next platform tick or a manual
            // refresh will recover.
        }
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;

        StopCallMonitor();

        try
        {
            if (_phoneLine is not null)
                _phoneLine.LineChanged -= OnLineChanged;
        }
        catch { }

        try { _transport?.UnregisterApp(); } catch { }
        _transport = null;
        _phoneLine = null;
        _store = null;
    }
}
