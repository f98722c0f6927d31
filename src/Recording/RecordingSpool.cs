using PhoneAppBridge.Audio;
using System.Text.Json;

namespace PhoneAppBridge.Recording;

/// <summary>
/// Durable spool that decouples call-end from recording upload. It finalizes the recording
/// to a sealed file, marks it pending, and a background loop retries until the cloud
/// confirms receipt (then deletes).
/// <para>
/// File layout: <c>%USERPROFILE%\PhoneAppBridge\recordings\{callId}.ogg</c> holds the Ogg
/// Opus audio for an upload that has not been confirmed yet; <c>{callId}.json</c> is a
/// sidecar with the upload metadata (deviceId, durationMs, size, attempt bookkeeping).
/// Both are removed only after a confirmed upload.
/// </para>
/// </summary>
public sealed class RecordingSpool : IDisposable
{
    /// <summary>Sidecar persisted next to each spooled recording.</summary>
    public sealed class Meta
    {
        public string CallId { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public long DurationMs { get; set; }
        public long FileSizeBytes { get; set; }
        public DateTime CreatedUtc { get; set; }
        public int Attempts { get; set; }
        public string? LastError { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
        /// <summary>Earliest UTC time the next upload attempt may run (backoff). Null = try now.</summary>
        public DateTime? NextAttemptUtc { get; set; }
    }

    private readonly string _dir;
    private readonly RecordingUploadService _uploader;
    private readonly Func<(string deviceId, string deviceSecret)> _identity;

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);

    public RecordingSpool(RecordingUploadService uploader, Func<(string, string)> identity,
                          string? dir = null)
    {
        _uploader = uploader;
        _identity = identity;
        _dir = dir ?? DefaultDir();
        // If the directory cannot be created, the failure surfaces later: spooling returns false
        // and PendingCount reports 0.
        try { Directory.CreateDirectory(_dir); } catch { }
    }

    public static string DefaultDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                     "PhoneAppBridge", "recordings");

    private string OggPath(string callId) => Path.Combine(_dir, callId + ".ogg");
    private string MetaPath(string callId) => Path.Combine(_dir, callId + ".json");

    /// <summary>
    /// Finalizes the recorder to a sealed file and marks it pending upload. Returns false
    /// when there was nothing to record (no audio captured) or the file could not be written.
    /// </summary>
    public bool TryFinalizeRecording(string callId, CallRecorder recorder,
                                     long durationMs, string deviceId)
    {
        // An empty id would make every call share the file names ".ogg" and ".json".
        if (string.IsNullOrEmpty(callId)) return false;

        var path = OggPath(callId);
        try
        {
            if (!recorder.FinishToFile(path))
            {
                // Removes whatever FinishToFile left behind. The loop only discovers recordings
                // through their .json sidecar, so an .ogg left without one would never be
                // uploaded.
                TryDelete(path);
                DiagLog($"call {callId}: nothing to spool (empty recording — no audio captured?).");
                return false;
            }

            // The size is read from the sealed file on disk and is used only for logging.
            long size = new FileInfo(path).Length;
            RegisterPending(callId, deviceId, durationMs, size);
            DiagLog($"call {callId}: spooled {size} bytes to disk; pending upload.");
            return true;
        }
        catch (Exception ex)
        {
            // This also runs when RegisterPending throws because the sidecar could not be written,
            // so no .ogg stays behind without its sidecar.
            TryDelete(path);
            DiagLog($"call {callId}: FAILED to spool to disk: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Test-friendly variant: enqueue an already-encoded Ogg/Opus payload.</summary>
    public void Enqueue(string callId, byte[] ogg, long durationMs, string deviceId)
    {
        if (string.IsNullOrEmpty(callId) || ogg == null || ogg.Length == 0)
        {
            DiagLog($"call {callId}: nothing to spool (empty recording — no audio captured?).");
            return;
        }
        try
        {
            // Re-spooling an existing callId overwrites both files, which resets Attempts to 0.
            File.WriteAllBytes(OggPath(callId), ogg);
            RegisterPending(callId, deviceId, durationMs, ogg.Length);
            DiagLog($"call {callId}: spooled {ogg.Length} bytes to disk; pending upload.");
        }
        catch (Exception ex)
        {
            DiagLog($"call {callId}: FAILED to spool to disk: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void RegisterPending(string callId, string deviceId, long durationMs, long fileSizeBytes)
    {
        var meta = new Meta
        {
            CallId = callId,
            DeviceId = deviceId ?? "",
            DurationMs = durationMs,
            FileSizeBytes = fileSizeBytes,
            CreatedUtc = DateTime.UtcNow,
            NextAttemptUtc = DateTime.UtcNow // first attempt as soon as the loop wakes
        };
        // The sidecar is what makes a recording visible to the loop. Throwing lets
        // TryFinalizeRecording's catch delete the audio.
        if (!WriteMeta(meta))
            throw new IOException("cannot write sidecar " + MetaPath(callId));
        // Wakes the loop only after the sidecar exists. Release throws once the semaphore is
        // disposed, and that is ignored.
        try { _wake.Release(); } catch { }
    }

    public void Start()
    {
        // A second call is a no-op, including after Dispose, because _loop stays set.
        if (_loop != null) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
        DiagLog($"recording spool started; dir={_dir}; pending={PendingCount()}.");
    }

    public void Dispose()
    {
        // Cancels the loop without awaiting it. Pending files stay on disk for the next Start.
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        _wake.Dispose();
    }

    /// <summary>Number of recordings still awaiting confirmed upload (test/diagnostics hook).</summary>
    public int PendingCount()
    {
        // Counts sidecars, including unreadable ones that LoadPending skips, so this can exceed
        // what a sweep processes.
        try { return Directory.EnumerateFiles(_dir, "*.json").Count(); } catch { return 0; }
    }

    /// <summary>Diagnostics summary for the spool (call id, attempts, last error).</summary>
    public string DiagnosticsSummary()
    {
        try
        {
            var pending = LoadPending();
            if (pending.Count == 0) return "No pending recordings.";
            var sb = new System.Text.StringBuilder();
            sb.Append(pending.Count).Append(" pending recording(s):");
            foreach (var m in pending)
            {
                sb.Append("\n  ").Append(m.CallId)
                  .Append(" attempts=").Append(m.Attempts)
                  .Append(" lastError=").Append(m.LastError ?? "-");
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            return "diagnostics unavailable: " + ex.Message;
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A failed sweep is logged and the loop goes on; only cancellation ends it.
            try { await ProcessPendingAsync(ct); }
            catch (Exception ex) { DiagLog($"spool loop error: {ex.Message}"); }

            // Idle wait between sweeps; new enqueues wake us early.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(30), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ProcessPendingAsync(CancellationToken ct)
    {
        // Identity is read once per sweep, so credentials that arrive later are picked up on the
        // next sweep.
        var (deviceId, deviceSecret) = _identity();
        // Oldest recordings are tried first.
        var pending = LoadPending().OrderBy(m => m.CreatedUtc).ToList();
        foreach (var meta in pending)
        {
            if (ct.IsCancellationRequested) return;
            if (meta.NextAttemptUtc.HasValue && meta.NextAttemptUtc.Value > DateTime.UtcNow) continue;

            // No device credentials yet — nowhere to upload to. Leave the recording on disk;
            // the loop retries every sweep until credentials are available.
            if (string.IsNullOrEmpty(deviceSecret))
            {
                DiagLog($"call {meta.CallId}: waiting for device credentials before upload.");
                continue;
            }

            var oggPath = OggPath(meta.CallId);
            // A sidecar with no audio has nothing to upload, so it is discarded.
            if (!File.Exists(oggPath)) { TryDelete(MetaPath(meta.CallId)); continue; }

            // The device id stored at call time wins; the current identity is used only when that
            // id is empty.
            var callDeviceId = string.IsNullOrEmpty(meta.DeviceId) ? deviceId ?? "" : meta.DeviceId;
            DiagLog($"call {meta.CallId}: attempting upload ({meta.FileSizeBytes} bytes, attempt {meta.Attempts + 1}).");

            var (ok, detail) = await _uploader.TryUploadFileAsync(
                oggPath, meta.CallId, meta.DurationMs, callDeviceId, deviceSecret, ct);

            if (ok)
            {
                TryDelete(oggPath);
                TryDelete(MetaPath(meta.CallId));
                // Counted only for the log line, because the sidecar is already gone. A first-try
                // success logs "1 attempt(s)".
                meta.Attempts++;
                DiagLog($"call {meta.CallId}: uploaded after {meta.Attempts} attempt(s) ({meta.FileSizeBytes} bytes).");
            }
            else if (detail.StartsWith("deferred", StringComparison.OrdinalIgnoreCase))
            {
                // Call in progress: retry shortly without counting an attempt.
                meta.NextAttemptUtc = DateTime.UtcNow + TimeSpan.FromSeconds(15);
                // If this write fails, the sidecar on disk keeps its earlier, already-past
                // NextAttemptUtc, so the next sweep retries anyway.
                WriteMeta(meta);
                DiagLog($"call {meta.CallId}: upload deferred ({detail}); retry ~{meta.NextAttemptUtc:HH:mm:ss}Z.");
            }
            else
            {
                meta.Attempts++;
                meta.LastAttemptUtc = DateTime.UtcNow;
                meta.LastError = detail;
                // Attempts 1→30 s, 2→1 min, 4→5 min, 7 and beyond→1 h.
                meta.NextAttemptUtc = DateTime.UtcNow + Backoff(meta.Attempts);
                WriteMeta(meta);
                DiagLog($"call {meta.CallId}: upload attempt {meta.Attempts} failed ({detail}); " +
                        $"next retry ~{meta.NextAttemptUtc:HH:mm:ss}Z.");
            }
        }
    }

    /// <summary>Exponential backoff between upload retries, capped at one hour.</summary>
    private static TimeSpan Backoff(int attempts) => attempts switch
    {
        <= 1 => TimeSpan.FromSeconds(30),
        2 => TimeSpan.FromMinutes(1),
        3 => TimeSpan.FromMinutes(2),
        4 => TimeSpan.FromMinutes(5),
        5 => TimeSpan.FromMinutes(10),
        6 => TimeSpan.FromMinutes(30),
        _ => TimeSpan.FromHours(1)
    };

    private List<Meta> LoadPending()
    {
        var list = new List<Meta>();
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(_dir, "*.json"); }
        catch { return list; }
        foreach (var f in files)
        {
            try
            {
                // A corrupt or id-less sidecar is skipped and left on disk.
                var m = JsonSerializer.Deserialize<Meta>(File.ReadAllText(f));
                if (m != null && !string.IsNullOrEmpty(m.CallId)) list.Add(m);
            }
            catch { }
        }
        return list;
    }

    private bool WriteMeta(Meta meta)
    {
        try
        {
            // The same path serves both creation and updates, so every write replaces the whole
            // sidecar.
            File.WriteAllText(MetaPath(meta.CallId),
                JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex)
        {
            DiagLog($"call {meta.CallId}: cannot write sidecar: {ex.Message}");
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private void DiagLog(string message)
    {
        Logger.Info("[recording] " + message);
    }
}
