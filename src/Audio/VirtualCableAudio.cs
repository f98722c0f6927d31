using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PhoneAppBridge.Audio;

/// <summary>
/// PC audio <-> phone call audio bridge using Windows Core Audio (WASAPI) via NAudio.
/// We bind to the phone's Bluetooth Hands-Free (HFP) endpoint pair:
///
///   render  (to phone):  "Hands-Free HF Audio"   (call audio sent to the phone)
///   capture (from phone): "Hands-Free HF Audio"  (the phone's call microphone)
///
/// Playback to the render endpoint is what the phone receives for the call; capture
/// from the capture endpoint is the phone call microphone we forward as PCM.
///
/// Fallback (if no HF pair exists): VB-Cable render with loopback capture, or the default
/// communications endpoint, so the Mini App still has a call path.
/// </summary>
public sealed class VirtualCableAudio : IDisposable
{
    // Wire format: 16 kHz mono S16 LE — what we normalize to for playback (to the
    // phone) and for the PcmCaptured event.
    public const int SampleRate = 16000;
    public const int Channels = 1;
    public const int BytesPerSample = 2;

    // States searched when looking for the phone's HF endpoints (Active, Disabled, NotPresent).
    private const DeviceState HfpSearchStates = DeviceState.Active | DeviceState.Disabled | DeviceState.NotPresent;
    private const string HandsFreeAndroidHint = "Hands-Free";
    private const string A2dpExcludeHint = "A2DP";
    private const string MMDevicesRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio";

    private NAudio.CoreAudioApi.WasapiCapture? _capture;
    private BufferedWaveProvider? _playbackBuffer;
    private MediaFoundationResampler? _playbackResampler;
    private WasapiOut? _playback;
    private MMDevice? _captureDevice;
    private MMDevice? _renderDevice;

    // Set when Stop() tears streams down deliberately so we don't report it as a fault.
    private bool _stopping;

    // ---- Mini App -> phone PCM observability (DIAGNOSTIC) ----------------------------
    // We log a one-shot marker on the FIRST remote PCM chunk pushed into the playback
    // buffer plus a compact peak level every 2s. Reset per call (Start) so old peaks
    // don't mislead the next session.
    private bool _firstRemotePcmLogged;
    private short _remotePeak;
    private DateTime _remoteLevelWindowStart;

    // ---- DIAGNOSTIC TONE INJECTION ---------------------------------------------------
    // Replaces remote PCM with a 440 Hz sine (50% FS) for the first 2s of a call so the
    // PC->phone render path can be proven with an unmistakable signal.
#if DEBUG
    private bool _injectTestTone = true;
#else
    private bool _injectTestTone = false;
#endif
    private double _tonePhase;
    private long _toneSamplesEmitted;
    private const double ToneFrequencyHz = 440.0;
    private const double ToneAmplitude = 0.5; // 50% FS — clearly audible on the earpiece
    private const long ToneDurationSamples = 32000; // 2s @ 16kHz

    public event EventHandler<byte[]>? PcmCaptured;     // raw PCM the phone captured (uplink)
    public event EventHandler? AudioStreamFailed;         // a stream stopped unexpectedly

    /// <summary>
    /// Records that the phone call microphone produced audio right now. Plays to the
    /// phone never advance this, so the watchdog does not mask a dead uplink.
    /// </summary>
    public DateTime LastCaptureUtc { get; private set; }

    public void MarkCaptureActivity() => LastCaptureUtc = DateTime.UtcNow;

    /// <summary>Name of the endpoint pair actually in use, for logs / status UI.</summary>
    public string? ActiveRoute { get; private set; }
    public string? CaptureDeviceName => _captureDevice?.FriendlyName;
    public string? PlaybackDeviceName => _renderDevice?.FriendlyName;

    /// <summary>Detail string describing what was found at the last Probe.</summary>
    public string? ProbedDetail { get; private set; }

    /// <summary>
    /// Lightweight feasibility probe for dependency preflight: checks that the
    /// Windows audio subsystem is reachable (enumeration works and active render and
    /// capture devices exist). This deliberately does NOT require the BT HFP
    /// endpoint pair — that only exists once a phone is connected — so
    /// preflight can pass on an idle machine and still reflect an audio failure.
    /// </summary>
    public bool Probe(out string? error)
    {
        try
        {
            var en = new MMDeviceEnumerator();
            var renders = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            var captures = en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

            var (hfRender, hfCapture) = FindHfpPair(renders, captures, null);
            if (hfRender != null && hfCapture != null)
            {
                ProbedDetail = $"Hands-Free call audio endpoint already present ({hfRender.FriendlyName}).";
                error = null;
                return true;
            }

            // Endpoints may not exist yet (bridge idle / no phone paired) — that's not
            // an audio-stack failure. The real bind happens on Start.
            if (renders.Count == 0 || captures.Count == 0)
            {
                error = "Audio subsystem unavailable (no active render/capture devices).";
                return false;
            }

            ProbedDetail = $"Audio stack ready. The phone's Hands-Free audio endpoint is bound automatically when a call connects.";
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = $"{ex.GetType().Name} hr=0x{ex.HResult:X8} {ex.Message}";
            return false;
        }
    }

    /// <summary>Diagnostic: list the active render and capture endpoints by name.</summary>
    public string ListActiveEndpoints()
    {
        try
        {
            var en = new MMDeviceEnumerator();
            var renders = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                            .Select(d => d.FriendlyName);
            var captures = en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                             .Select(d => d.FriendlyName);
            return $"render=[{string.Join(" | ", renders)}]; capture=[{string.Join(" | ", captures)}]";
        }
        catch (Exception ex) { return "<enumeration failed: " + ex.Message + ">"; }
    }

    /// <summary>For diagnostics: dump render and capture endpoints in every state with their
    /// state, including ones that are unplugged/disabled/not present.</summary>
    public string ListAllEndpoints()
    {
        try
        {
            var en = new MMDeviceEnumerator();
            string Endpoints(DataFlow flow)
            {
                var names = new List<string>();
                foreach (var d in en.EnumerateAudioEndPoints(flow, DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged | DeviceState.NotPresent))
                {
                    string n; try { n = d.FriendlyName; } catch { n = "<name unavailable>"; }
                    string s; try { s = d.State.ToString(); } catch { s = "?"; }
                    if (n == "<name unavailable>")
                    {
                        // Name lookup failed — include the raw endpoint ID instead.
                        string id; try { id = d.ID; } catch { id = "?"; }
                        names.Add($"{n} (id={id}) <{s}>");
                    }
                    else { names.Add($"{n} <{s}>"); }
                }
                return string.Join(" | ", names);
            }

            return $"render=[{Endpoints(DataFlow.Render)}]; capture=[{Endpoints(DataFlow.Capture)}]";
        }
        catch (Exception ex) { return $"<enumeration failed: 0x{ex.HResult:X8} {ex.Message}>"; }
    }

    /// <summary>Non-mutating check: does a matching active HF render+capture endpoint pair
    /// exist right now?</summary>
    public bool HfpEndpointPresent(string? phoneNameHint, string? btContainerId = null)
    {
        try
        {
            var en = new MMDeviceEnumerator();
            var renders = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            var captures = en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            // 1) Friendly-name match (the fast path)
            var (r, c) = FindHfpPair(renders, captures, phoneNameHint);
            if (r != null && c != null) return true;

            // 2) Windows may rename HF endpoints but keeps PKEY_Device_ContainerId == the
            //    BT device container. Match that instead.
            var (cr, cc) = FindHfpPairByBtContainer(en, btContainerId, DeviceState.Active);
            return cr != null && cc != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Bridge-up variant of <see cref="HfpEndpointPresent"/>: phone HF audio counts if
    /// a matching pair exists in the Active, Disabled or NotPresent state. Exists to make
    /// the connection status transparent while Windows completes the phone leg
    /// asynchronously. Use HfpEndpointPresent (Active-only) for gating.
    /// </summary>
    public bool HfpEndpointExists(string? phoneNameHint, string? btContainerId = null)
    {
        try
        {
            var en = new MMDeviceEnumerator();
            var renders = en.EnumerateAudioEndPoints(DataFlow.Render, HfpSearchStates);
            var captures = en.EnumerateAudioEndPoints(DataFlow.Capture, HfpSearchStates);
            var (r, c) = FindHfpPair(renders, captures, phoneNameHint);
            if (r != null && c != null) return true;

            var (cr, cc) = FindHfpPairByBtContainer(en, btContainerId, HfpSearchStates);
            if (cr != null && cc != null)
            {
                Logger.Info($"HfpEndpointExists: matched phone HF endpoint via BT container " +
                            $"'{btContainerId}' (render='{SafeName(cr)}' <{SafeState(cr)}>, " +
                            $"capture='{SafeName(cc)}' <{SafeState(cc)}>).");
                return true;
            }

            // Diagnose: show what WAS scanned so a failed match is explainable in the UI.
            var renderNames = string.Join(" | ", renders.Select(SafeName));
            var captureNames = string.Join(" | ", captures.Select(SafeName));
            Logger.Info($"HfpEndpointExists: no match for hint='{phoneNameHint}' / '{PhoneHfAudioHint}' " +
                        $"/ container='{btContainerId}'. Scanned render=[{renderNames}]; capture=[{captureNames}]");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Info("HfpEndpointExists: enumeration failed: " + ex.Message);
            return false;
        }
    }

    private static string SafeName(MMDevice d) { try { return d.FriendlyName; } catch { return "<name unavailable>"; } }

    public bool Start(out string? error, string? phoneNameHint = null, string? btContainerId = null)
    {
        try
        {
            _stopping = false;
            _firstRemotePcmLogged = false;
            _remotePeak = 0;
            _fedPeakSinceCheck = 0;
            _remoteLevelWindowStart = default;
            _tonePhase = 0;
            _toneSamplesEmitted = 0;
            _injectTestTone = false;
            if (_injectTestTone)
                Logger.Warn("Audio: DIAGNOSTIC test-tone mode ON (DEBUG build) — sending a 440 Hz sine (30% level) to the phone for the first 2 seconds, then real Mini App audio.");
            var en = new MMDeviceEnumerator();
            var renders = en.EnumerateAudioEndPoints(DataFlow.Render, HfpSearchStates);
            var captures = en.EnumerateAudioEndPoints(DataFlow.Capture, HfpSearchStates);

            // ORDER:
            //   1) BT Hands-Free endpoint for this phone (by name, then by BT container).
            //   2) VB-Cable render with loopback capture.
            //   3) The default communications render endpoint with loopback capture.
            var (phoneRender, phoneCapture) = FindHfpPair(renders, captures, phoneNameHint);
            if (phoneRender == null || phoneCapture == null)
            {
                var idlePair = FindHfpPairByBtContainer(en, btContainerId, HfpSearchStates);
                if (phoneRender == null) phoneRender = idlePair.Render;
                if (phoneCapture == null) phoneCapture = idlePair.Capture;
            }

            if (phoneRender != null && phoneCapture != null)
            {
                WarnIfDisabled(phoneRender);
                WarnIfDisabled(phoneCapture);
                _renderDevice = phoneRender;
                ActiveRoute = $"HFP-direct (out: {phoneRender.FriendlyName}, in: {phoneCapture.FriendlyName})";
                Logger.Info($"Audio: using {ActiveRoute} (render={SafeState(phoneRender)}, capture={SafeState(phoneCapture)})");
                OpenPlayback(_renderDevice);
                EnsureRenderAudible(_renderDevice);
                // Prefer an Active HF capture endpoint if one shows up within a short wait;
                // otherwise use the capture endpoint found above.
                _captureDevice = WaitForActiveHfpCapture(en, phoneNameHint, TimeSpan.FromSeconds(3)) ?? phoneCapture;
                OpenCapture(_captureDevice, loopback: false);
                MuteDefaultPlayback(en, _renderDevice);
                error = null;
                return true;
            }
            // ---- Last-resort fallback: VB-Cable or the default communications endpoint,
            // captured via loopback.
            var cable = FindByName(en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active), "CABLE");
            _renderDevice = cable ?? en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications);
            _captureDevice = _renderDevice;   // loopback the cable
            ActiveRoute = cable != null ? $"VB-Cable fallback ({_renderDevice.FriendlyName})" : $"default-comm fallback ({_renderDevice.FriendlyName})";
            Logger.Warn($"Audio: no Hands-Free endpoint found; using {ActiveRoute}. Call audio routing may be degraded.");
            OpenCapture(_captureDevice, loopback: true);
            OpenPlayback(_renderDevice);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = $"{ex.GetType().Name} hr=0x{ex.HResult:X8} {ex.Message}";
            Stop();
            return false;
        }
    }

    private void OpenCapture(MMDevice device, bool loopback)
    {
        _capture = loopback
            ? new WasapiLoopbackCapture(device)
            : new WasapiCapture(device);
        var captureFormat = _capture.WaveFormat;

        // Live pipe: every captured chunk is forwarded immediately, translated to
        // the BRIDGE FORMAT (16 kHz mono S16 LE), to the wire. No start-up cache.
        _capture.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded <= 0) return;
            LastCaptureUtc = DateTime.UtcNow;

            byte[] wire = ResamplePcm(e.Buffer, e.BytesRecorded, captureFormat, BridgeFormat);
            if (wire.Length > 0) PcmCaptured?.Invoke(this, wire);
        };
        _capture.RecordingStopped += OnStreamStopped;
        _capture.StartRecording();
    }

    /// <summary>
    /// Opens the render endpoint in shared mode. If the device's mix format already is the
    /// bridge format (16 kHz / 16-bit / mono PCM) the playback buffer is played directly;
    /// otherwise it is resampled to the mix format.
    /// </summary>
    private void OpenPlayback(MMDevice device)
    {
        _playbackBuffer = new BufferedWaveProvider(BridgeFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true
        };
        _playback = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
        var mixFormat = device.AudioClient.MixFormat;
        if (mixFormat is WaveFormatExtensible ext) mixFormat = ext.ToStandardWaveFormat();

        // Direct playback when the mix format matches the bridge format; otherwise resample,
        // selected by the device's mix format.
        IWaveProvider source;
        if (mixFormat.SampleRate == BridgeFormat.SampleRate &&
            mixFormat.Channels == BridgeFormat.Channels &&
            mixFormat.Encoding == WaveFormatEncoding.Pcm &&
            mixFormat.BitsPerSample == 16)
        {
            source = _playbackBuffer;
        }
        else
        {
            _playbackResampler = new MediaFoundationResampler(_playbackBuffer, mixFormat) { ResamplerQuality = 60 };
            source = _playbackResampler;
        }
        Logger.Info($"Audio: playback '{device.FriendlyName}' " +
            $"mixFormat={mixFormat.SampleRate}Hz/{mixFormat.Channels}ch/{mixFormat.BitsPerSample}bit/{mixFormat.Encoding}; " +
            $"route={(ReferenceEquals(source, _playbackBuffer) ? "direct" : "resampled")}");

        _playback.PlaybackStopped += OnStreamStopped;
        _playback.Init(source);
        _playback.Play();
    }

    /// <summary>
    /// Windows can render to the phone-side Hands-Free endpoint while it is muted or at a
    /// very low level, which makes the downlink inaudible. Unmute it and raise the level to
    /// full when it is below 50%.
    /// </summary>
    private static void EnsureRenderAudible(MMDevice device)
    {
        try
        {
            var volume = device.AudioEndpointVolume;
            bool wasMuted = volume.Mute;
            float scalar = volume.MasterVolumeLevelScalar;
            if (wasMuted) volume.Mute = false;
            if (scalar < 0.5f) volume.MasterVolumeLevelScalar = 1.0f;
            Logger.Info($"Audio: render '{device.FriendlyName}' was muted={wasMuted} volume={scalar:P0}; " +
                        $"ensured audible (unmuted, volume>=100%).");
        }
        catch (Exception ex)
        {
            Logger.Warn($"Audio: could not ensure render '{SafeName(device)}' audible: {ex.Message}");
        }
    }

    private void OnStreamStopped(object? sender, StoppedEventArgs e)
    {
        if (_stopping) return;   // deliberate teardown (Stop)
        Logger.Warn($"Audio: stream stopped unexpectedly ({e.Exception?.Message ?? "no exception"}); likely a dropped SCO/Bluetooth link. Requesting re-bind.");
        AudioStreamFailed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Feed call audio the phone sent to us INTO the render endpoint, so it plays out
    /// the phone speaker.</summary>
    public void PushRemotePcm(byte[] pcm)
    {
        if (_playbackBuffer == null) return;

        // DIAGNOSTIC TONE: for the first ToneDurationSamples samples of a call, replace
        // whatever the Mini App sends with a continuous 440 Hz sine at 50% level. The byte
        // length of the incoming PCM chunk is preserved so buffering behaves identically.
        bool tone = _injectTestTone && _toneSamplesEmitted < ToneDurationSamples;
        if (tone && pcm.Length > 0)
            pcm = GenerateTone(pcm.Length);

        if (pcm.Length > 0)
        {
            if (!_firstRemotePcmLogged)
            {
                _firstRemotePcmLogged = true;
                Logger.Info($"Audio: first remote PCM pushed to playback ({pcm.Length} bytes) — sending {(tone ? "TEST TONE (first 2s)" : "Mini App audio")} to phone.");
            }

            TrackRemoteLevel(pcm);
        }

        _playbackBuffer.AddSamples(pcm, 0, pcm.Length);
    }

    private byte[] GenerateTone(int byteLen)
    {
        int sampleCount = byteLen / BytesPerSample;
        var buf = new byte[sampleCount * BytesPerSample];
        double phaseStep = 2 * Math.PI * ToneFrequencyHz / BridgeFormat.SampleRate;
        for (int i = 0; i < sampleCount; i++)
        {
            short s = (short)(Math.Sin(_tonePhase) * ToneAmplitude * short.MaxValue);
            _tonePhase += phaseStep;
            if (_tonePhase > 2 * Math.PI) _tonePhase -= 2 * Math.PI;
            buf[2 * i] = (byte)(s & 0xFF);
            buf[2 * i + 1] = (byte)((s >> 8) & 0xFF);
        }
        _toneSamplesEmitted += sampleCount;
        return buf;
    }

    private void TrackRemoteLevel(byte[] pcm)
    {
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            var s = (short)(pcm[i] | (pcm[i + 1] << 8));
            int abs = s < 0 ? -s : s;
            if (abs > _remotePeak) _remotePeak = (short)Math.Min(abs, short.MaxValue);
            if (abs > _fedPeakSinceCheck) _fedPeakSinceCheck = abs;
        }
        var now = DateTime.UtcNow;
        if (_remoteLevelWindowStart == default) _remoteLevelWindowStart = now;
        if (now - _remoteLevelWindowStart >= TimeSpan.FromSeconds(2))
        {
            Logger.Info($"Audio: remote (Mini App) PCM level peak={_remotePeak} " +
                        $"({_remotePeak * 100 / short.MaxValue}% FS) over last {(now - _remoteLevelWindowStart).TotalSeconds:F0}s");
            _remotePeak = 0;
            _remoteLevelWindowStart = now;
        }
    }

    /// <summary>
    /// Peak of PCM handed to the playback path since the last health check. Complements the
    /// endpoint peak, which may stay at 0 even while audio is being fed.
    /// </summary>
    private int _fedPeakSinceCheck;

    public sealed class UplinkHealth
    {
        public bool Active;
        public bool FeedingAudio;      // Mini App PCM reached the playback path
        public int FedPeak;            // peak of fed PCM since last check (0..32767)
        public float EndpointPeak = -1f;  // -1 = endpoint meter unavailable
        public int BufferedBytes;      // playback buffer fill (0 = nothing queued at all)
        public int BufferCapacityBytes;
    }

    /// <summary>
    /// Uplink health verdict for the call path. Distinguishes "Mini App fed nothing"
    /// from "audio is flowing". Consumes the fed-audio accumulator (destructive read).
    /// </summary>
    public UplinkHealth EvaluateUplinkHealth()
    {
        var h = new UplinkHealth();
        var buffer = _playbackBuffer;
        var device = _renderDevice;
        int fedPeak = _fedPeakSinceCheck;
        _fedPeakSinceCheck = 0;
        if (buffer == null || device == null) return h;

        h.Active = true;
        h.FedPeak = fedPeak;
        h.FeedingAudio = fedPeak >= FeedingPeakThreshold;
        try { h.EndpointPeak = device.AudioMeterInformation.MasterPeakValue; }
        catch { h.EndpointPeak = -1f; }
        h.BufferedBytes = buffer.BufferedBytes;
        h.BufferCapacityBytes = buffer.BufferLength;
        return h;
    }

    /// <summary>PCM peak above which fed audio counts as real (about 1% full scale) — silence and flat noise floors do not count as real downlink.</summary>
    private const int FeedingPeakThreshold = 327;

    public void Stop()
    {
        _stopping = true;
        RestoreDefaultPlayback();
        if (_capture != null) _capture.RecordingStopped -= OnStreamStopped;
        if (_playback != null) _playback.PlaybackStopped -= OnStreamStopped;
        try { _capture?.StopRecording(); } catch { /* ignore */ }
        try { _playback?.Stop(); } catch { /* ignore */ }
        _capture?.Dispose();
        _playback?.Dispose();
        try { _playbackResampler?.Dispose(); } catch { /* ignore */ }
        _capture = null; _playback = null; _playbackBuffer = null; _playbackResampler = null;
        ActiveRoute = null;
    }

    public void Dispose() => Stop();

    private const string PhoneHfAudioHint = "Hands-Free HF Audio";
    private static readonly WaveFormat BridgeFormat = new(SampleRate, 16, Channels);

    // PKEY_Device_ContainerId: {8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c}, 2
    private static readonly PropertyKey PKEY_Device_ContainerId =
        new PropertyKey(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);

    private readonly List<(MMDevice dev, bool wasMuted)> _mutedDefaults = new();

    /// <summary>READ-ONLY diagnostic: dump every endpoint listed in the MMDevices registry
    /// with its name, state, PKEY_Device_ContainerId and endpoint GUID.</summary>
    public string DumpMMDevicesContainers()
    {
        var enumerator = new MMDeviceEnumerator();
        var sb = new System.Text.StringBuilder();
        void Section(string flowKey, string flowPrefix)
        {
            sb.Append(flowKey).Append("=[");
            var entries = new List<string>();
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    MMDevicesRoot + @"\" + flowKey);
                if (key == null) { sb.Append("<no key>]"); return; }
                foreach (var guid in key.GetSubKeyNames())
                {
                    string name = "<unresolved>", state = "?", container = "<none>";
                    try
                    {
                        var dev = enumerator.GetDevice(flowPrefix + "." + guid);
                        if (dev != null)
                        {
                            name = SafeName(dev);
                            state = SafeState(dev);
                            container = ReadContainerId(dev) ?? "<none>";
                        }
                    }
                    catch { /* GetDevice may fail for unplugged/misconfigured entries */ }
                    entries.Add($"'{name}' <{state}> container={container} guid={guid}");
                }
                sb.Append(string.Join(" ; ", entries));
            }
            catch (Exception ex) { sb.Append($"<read failed: {ex.Message}>"); }
            sb.Append(']');
        }
        Section("Render", "{0.0.0.00000000}");
        sb.Append("  ");
        Section("Capture", "{0.0.1.00000000}");
        return sb.ToString();
    }

    /// <summary>Pick the render+capture HF pair from the MMDevices registry entries that
    /// share the connected phone's PKEY_Device_ContainerId, even when Windows renamed them.
    /// Each registry GUID is resolved to an MMDevice and filtered by container and state.</summary>
    private static (MMDevice? Render, MMDevice? Capture) FindHfpPairByBtContainer(
        MMDeviceEnumerator enumerator, string? btContainerId, DeviceState states)
    {
        if (string.IsNullOrWhiteSpace(btContainerId)) return (null, null);
        var wanted = NormalizeGuid(btContainerId);
        if (wanted == null) return (null, null);

        var render = PickByGuidRaw("Render", "{0.0.0.00000000}", enumerator, wanted, states);
        var capture = PickByGuidRaw("Capture", "{0.0.1.00000000}", enumerator, wanted, states);
        return (render, capture);
    }

    private static MMDevice? PickByGuidRaw(
        string flowKey, string flowPrefix, MMDeviceEnumerator enumerator,
        string? wanted, DeviceState states)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                MMDevicesRoot + @"\" + flowKey);
            if (key == null) return null;
            var candidates = new List<MMDevice>();
            foreach (var guid in key.GetSubKeyNames())
            {
                MMDevice dev;
                try { dev = enumerator.GetDevice(flowPrefix + "." + guid); }
                catch { continue; }
                if (dev == null) continue;
                if (ReadContainerId(dev) != wanted) continue;
                if ((dev.State & states) == 0) continue;
                candidates.Add(dev);
            }
            return PickBestHfpEndpoint(candidates);
        }
        catch { }
        return null;
    }

    /// <summary>Prefer a "…Hands-Free…" endpoint, then an Active one; never an A2DP endpoint.</summary>
    private static MMDevice? PickBestHfpEndpoint(IReadOnlyList<MMDevice> candidates)
    {
        if (candidates.Count == 0)
            return null;

        var usable = candidates.Where(d => !SafeName(d).Contains(A2dpExcludeHint, StringComparison.OrdinalIgnoreCase)).ToList();
        if (usable.Count == 0)
            return null;

        return usable
            .OrderByDescending(IsLikelyHandsFree)
            .ThenByDescending(IsActiveState)
            .FirstOrDefault();
    }

    internal static bool IsActiveState(MMDevice d)
    {
        try { return d.State == DeviceState.Active; }
        catch { return false; }
    }

    /// <summary>True when the endpoint name marks it as a Hands-Free call endpoint.</summary>
    internal static bool IsLikelyHandsFree(MMDevice d) =>
        SafeName(d).Contains(HandsFreeAndroidHint, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ordering, after excluding any endpoint whose name contains "A2DP":
    ///   1) "Hands-Free HF Audio".
    ///   2) "&lt;phone_hint&gt; Hands-Free".
    ///   3) Any name containing the phone hint.</summary>
    private static (MMDevice? Render, MMDevice? Capture) FindHfpPair(
        IEnumerable<MMDevice> renders, IEnumerable<MMDevice> captures,
        string? phoneNameHint)
    {
        var rList = renders as IReadOnlyList<MMDevice> ?? renders.ToList();
        var cList = captures as IReadOnlyList<MMDevice> ?? captures.ToList();
        MMDevice? Pick(IEnumerable<MMDevice> devs)
        {
            var usable = devs.Where(d => !SafeName(d).Contains(A2dpExcludeHint, StringComparison.OrdinalIgnoreCase)).ToList();
            var hf = FindByName(usable, PhoneHfAudioHint);
            if (hf != null) return hf;
            if (!string.IsNullOrWhiteSpace(phoneNameHint))
            {
                var h = FindByName(usable, phoneNameHint + " Hands-Free");
                if (h != null) return h;
                return FindByName(usable, phoneNameHint);
            }
            return null;
        }
        return (Pick(rList), Pick(cList));
    }

    private static MMDevice? TryGetDefaultComm(MMDeviceEnumerator enumerator, DataFlow flow)
    {
        try { return enumerator.GetDefaultAudioEndpoint(flow, Role.Communications); }
        catch { return null; }
    }

    /// <summary>Mutes every other active playback endpoint for the call so the PC does not
    /// play call audio; the previous mute state is restored on hangup.</summary>
    private void MuteDefaultPlayback(MMDeviceEnumerator enumerator, MMDevice? hfRender)
    {
        IEnumerable<MMDevice> defaults;
        try
        {
            defaults = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
        }
        catch (Exception ex)
        {
            Logger.Warn("Audio: could not enumerate playback endpoints to mute: " + ex.Message);
            return;
        }

        foreach (var dev in defaults)
        {
            if (dev == null) continue;
            if (hfRender != null && string.Equals(dev.ID, hfRender.ID, StringComparison.OrdinalIgnoreCase))
                continue; // never mute the HF endpoint we play call audio to

            if (_mutedDefaults.Any(m => string.Equals(m.dev.ID, dev.ID, StringComparison.OrdinalIgnoreCase)))
                continue;

            try
            {
                bool already = dev.AudioEndpointVolume.Mute;
                _mutedDefaults.Add((dev, already));
                if (!already)
                {
                    dev.AudioEndpointVolume.Mute = true;
                    Logger.Info("Audio: muted playback '" + dev.FriendlyName + "' for the call (restored on hangup).");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Audio: could not mute playback '" + SafeName(dev) + "': " + ex.Message);
            }
        }
    }

    private void RestoreDefaultPlayback()
    {
        foreach (var (dev, wasMuted) in _mutedDefaults)
        {
            try
            {
                if (!wasMuted)
                {
                    dev.AudioEndpointVolume.Mute = false;
                    Logger.Info("Audio: restored (unmuted) default playback '" + dev.FriendlyName + "' after call.");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Audio: could not restore default playback '" + SafeName(dev) + "': " + ex.Message);
            }
        }

        _mutedDefaults.Clear();
    }

    private static MMDevice? FindByName(IEnumerable<MMDevice> devices, string hint)
    {
        foreach (var d in devices)
        {
            string? n;
            try { n = d.FriendlyName; } catch { continue; }
            if (n.Contains(hint, StringComparison.OrdinalIgnoreCase)) return d;
        }
        return null;
    }

    /// <summary>Polls until an Active HF capture endpoint appears or the timeout elapses.</summary>
    private static MMDevice? WaitForActiveHfpCapture(MMDeviceEnumerator en, string? phoneNameHint, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        do
        {
            try
            {
                var captures = en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                var (_, c) = FindHfpPair(Array.Empty<MMDevice>(), captures, phoneNameHint);
                if (c != null) return c;
            }
            catch { /* ignore transient enumeration */ }
            Thread.Sleep(200);
        }
        while (DateTime.UtcNow < deadline);
        return null;
    }

    private static string SafeState(MMDevice d)
    {
        try { return d.State.ToString(); }
        catch { return "?"; }
    }

    /// <summary>
    /// Disabled endpoints can never be opened, so they are surfaced loudly with the
    /// steps to enable them.
    /// </summary>
    private static void WarnIfDisabled(MMDevice d)
    {
        try
        {
            if (d.State == DeviceState.Disabled)
            {
                Logger.Warn($"Audio: endpoint '{d.FriendlyName}' is DISABLED in Windows — the bridge cannot use it. Enable it once: mmsys.cpl -> Recording/Playback tab -> right-click -> 'Show Disabled Devices' -> right-click the device -> 'Enable'.");
            }
        }
        catch { /* state read is best-effort diagnostics only */ }
    }

    /// <summary>
    /// Reads PKEY_Device_ContainerId (raw property bag).
    /// Returns null if unavailable.
    /// </summary>
    private static string? ReadContainerId(MMDevice dev)
    {
        try
        {
            var bag = dev.Properties;
            if (bag == null || !bag.Contains(PKEY_Device_ContainerId)) return null;
            var v = bag[PKEY_Device_ContainerId].Value;
            string? raw = v switch
            {
                Guid g => g.ToString("D"),
                string s => s,
                _ => null,
            };
            return NormalizeGuid(raw);
        }
        catch { return null; }
    }

    /// <summary>Normalizes a GUID string to 8-4-4-4-12 lowercase.
    /// Returns null for values that are not a GUID.</summary>
    private static string? NormalizeGuid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!Guid.TryParse(value, out var guid)) return null;
        return guid.ToString("D").ToLowerInvariant();
    }

    /// <summary>
    /// Resample a captured PCM chunk from its source WaveFormat to the wire format
    /// (16kHz mono S16 LE).
    /// </summary>
    private static byte[] ResamplePcm(byte[] data, int length, WaveFormat from, WaveFormat to)
    {
        using var src = new RawSourceWaveStream(data, 0, length, from);
        using var resampler = new MediaFoundationResampler(src, to) { ResamplerQuality = 60 };
        using var ms = new MemoryStream();
        var buf = new byte[2048];
        int read;
        while ((read = resampler.Read(buf, 0, buf.Length)) > 0)
            ms.Write(buf, 0, read);
        return ms.ToArray();
    }
}
