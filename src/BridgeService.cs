using PhoneAppBridge.Audio;
using PhoneAppBridge.Hfp;
using PhoneAppBridge.Models;
using PhoneAppBridge.Pairing;
using PhoneAppBridge.Recording;
using PhoneAppBridge.Signaling;

namespace PhoneAppBridge;

/// <summary>
/// The bridge behind the window (<c>App.Bridge</c>): preflight of the phone and the call audio,
/// pairing with the cloud, and the calls the cloud asks for, each recorded and spooled for upload.
/// Events are raised on any thread.
/// </summary>
public sealed class BridgeService
{
    private readonly HfpCallController _hfp = new();
    private readonly VirtualCableAudio _audio = new();
    private readonly PairingService _pairing = new();
    private readonly RecordingSpool _spool;
    private BridgeClient? _client;
    private CallRecorder? _recorder;
    private string? _callId;
    private DateTime _callStartedUtc;
    private Task _calls = Task.CompletedTask;

    public event EventHandler<string>? OnStatus;
    public event EventHandler<BridgePairState>? OnPairStateChanged;
    public event EventHandler<string>? OnCallStateChanged;
    public event EventHandler<PoolStateInfo?>? OnPoolStateChanged;
    public event EventHandler<PreflightResult>? OnPreflight;
    public event EventHandler<IReadOnlyList<HfpDeviceInfo>>? OnHfpDevicesEnumerated;

    public string DeviceId { get; }
    public string? SelectedHfpDeviceId => LocalSettings.Get("hfpDeviceId");
    public string? DeviceCountry => LocalSettings.Get("deviceCountry");
    public string BtDeviceName => _hfp.BtDeviceName;
    public OwnerInfo? Owner { get; private set; }
    public PoolStateInfo? PoolState { get; private set; }
    public string? PairToken { get; private set; }
    public string? ShortCode { get; private set; }

    public BridgeService()
    {
        DeviceId = LocalSettings.Get("deviceId") ?? "";
        if (DeviceId == "")
        {
            DeviceId = Guid.NewGuid().ToString("N");
            LocalSettings.Set("deviceId", DeviceId);
        }
        _hfp.StatusMessage += (_, m) => Status(m);
        _hfp.CallStateChanged += (_, e) =>
        {
            Logger.Info($"HFP call state: {e.State}");
            OnCallStateChanged?.Invoke(this, e.State.ToString());
        };
        _audio.PcmCaptured += (_, pcm) => _recorder?.AddPhonePcm(pcm);
        _audio.AudioStreamFailed += (_, _) =>
        {
            if (_callId == null) return;
            _audio.Stop();
            if (!_audio.Start(out var error, _hfp.BtDeviceName, _hfp.BtContainerId))
                Status("audio: re-bind failed: " + error);
        };
        _spool = new RecordingSpool(new RecordingUploadService(() => _client, () => _callId != null),
                                    () => (DeviceId, LocalSettings.Get("deviceSecret") ?? ""));
        _spool.Start();
    }

    private void Status(string message)
    {
        Logger.Info(message);
        OnStatus?.Invoke(this, message);
    }

    private void SetState(BridgePairState state)
    {
        Logger.Info("pair state: " + state);
        OnPairStateChanged?.Invoke(this, state);
    }

    public Task ProceedAfterTosAsync() =>
        SelectedHfpDeviceId is { Length: > 0 } id ? RunPreflightAsync(id) : ShowHfpDeviceSelectionAsync(false);

    public Task RetryPreflightAsync() => ProceedAfterTosAsync();

    public async Task ShowHfpDeviceSelectionAsync(bool showRejectSame)
    {
        OnHfpDevicesEnumerated?.Invoke(this, await _hfp.EnumerateDevicesAsync());
        SetState(BridgePairState.SelectHfpDevice);
    }

    public Task SelectHfpDeviceAsync(string deviceId)
    {
        LocalSettings.Set("hfpDeviceId", deviceId);
        return RunPreflightAsync(deviceId);
    }

    private async Task RunPreflightAsync(string hfpDeviceId)
    {
        bool phone = await _hfp.StartAsync(hfpDeviceId);
        if (phone) _hfp.StartCallMonitor();
        bool audio = _audio.Probe(out var audioError);
        var result = new PreflightResult(phone && audio,
            phone, phone ? $"Connected to {_hfp.BtDeviceName}." : _hfp.LastError ?? "Phone not connected.",
            audio, audio ? _audio.ProbedDetail ?? "" : audioError ?? "Audio unavailable.");
        Logger.Info($"preflight: {result}");
        OnPreflight?.Invoke(this, result);
        if (!result.Ok)
        {
            SetState(BridgePairState.PreflightFailed);
            return;
        }
        if (string.IsNullOrEmpty(DeviceCountry))
            SetState(BridgePairState.SelectCountry);
        else if (string.IsNullOrEmpty(LocalSettings.Get("deviceSecret")))
            await RequestTokenAsync();
        else
            StartClient();
    }

    public async Task AcceptOwnerTosAsync(string version)
    {
        bool ok = await _pairing.AcceptTosAsync(DeviceId, version);
        Logger.Info($"owner terms {version} accepted: {(ok ? "recorded by the cloud" : "not confirmed")}");
    }

    public Task ConfirmCountryAsync(string code)
    {
        LocalSettings.Set("deviceCountry", code);
        return RequestTokenAsync();
    }

    private async Task RequestTokenAsync()
    {
        SetState(BridgePairState.RequestingToken);
        var token = await _pairing.RequestPairTokenAsync(DeviceId, DeviceCountry ?? "", BtDeviceName);
        if (token == null)
        {
            Status("Could not get a pairing code from the cloud. Pick the country to try again.");
            SetState(BridgePairState.SelectCountry);
            return;
        }
        LocalSettings.Set("deviceSecret", token.DeviceSecret);
        PairToken = token.PairToken;
        ShortCode = token.ShortCode;
        StartClient();
        SetState(BridgePairState.WaitingForClaim);
    }

    private void StartClient()
    {
        _client?.Stop();
        var client = new BridgeClient(DeviceId, LocalSettings.Get("deviceSecret") ?? "", BtDeviceName);
        client.OnStatus += (_, m) => Status(m);
        client.OnWelcome += (_, m) =>
        {
            PoolState = m.PoolState;
            if (m.Paired) SetPaired(m.Owner);
            else if (PairToken == null) _ = RequestTokenAsync();   // pairing left unfinished by an earlier run
        };
        client.OnPaired += (_, m) => SetPaired(m.Owner);
        client.OnPoolState += (_, m) =>
        {
            PoolState = m.PoolState;
            OnPoolStateChanged?.Invoke(this, PoolState);
        };
        client.OnUnpaired += (_, _) =>
        {
            Status("The cloud unpaired this device.");
            LocalSettings.Set("deviceSecret", null);
            LocalSettings.Set("deviceCountry", null);
            Owner = null;
            client.Stop();
            SetState(BridgePairState.SelectCountry);
        };
        client.OnPlaceCall += (_, m) => _calls = _calls.ContinueWith(_ => PlaceCall(m), TaskScheduler.Default);
        client.OnHangup += (_, m) => _calls = _calls.ContinueWith(_ => HangupAsync(m), TaskScheduler.Default).Unwrap();
        _client = client;
        _ = client.StartAsync();
    }

    private void SetPaired(OwnerInfo? owner)
    {
        Owner = owner;
        SetState(BridgePairState.Paired);
    }

    private void PlaceCall(PlaceCallMsg m)
    {
        Status($"call {m.CallId}: dialing {m.Number}");
        if (!_hfp.Dial(m.Number))
        {
            Status($"call {m.CallId}: the phone could not dial.");
            OnCallStateChanged?.Invoke(this, "ended");
            return;
        }
        _recorder = new CallRecorder();
        _callStartedUtc = DateTime.UtcNow;
        _callId = m.CallId;
        OnCallStateChanged?.Invoke(this, "dialing");
        if (!_audio.Start(out var error, _hfp.BtDeviceName, _hfp.BtContainerId))
            Status("audio: " + error);
        else
            Status("audio: " + _audio.ActiveRoute);
    }

    private async Task HangupAsync(HangupMsg m)
    {
        var callId = _callId ?? m.CallId;
        var recorder = _recorder;
        var durationMs = (long)(DateTime.UtcNow - _callStartedUtc).TotalMilliseconds;
        Status($"call {callId}: hanging up");
        await _hfp.HangupAsync();
        _audio.Stop();
        _recorder = null;
        _callId = null;
        if (recorder != null)
            _spool.TryFinalizeRecording(callId, recorder, durationMs, DeviceId);
        OnCallStateChanged?.Invoke(this, "ended");
        if (SelectedHfpDeviceId is { Length: > 0 } id && await _hfp.StartAsync(id))
            _hfp.StartCallMonitor();
    }
}
