using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using PhoneAppBridge.Models;

namespace PhoneAppBridge.Signaling;

/// <summary>
/// Outbound WebSocket to the cloud broker. Lets the cloud push offers/ICE to us and to
/// authenticate the device for pair/unpair.
/// </summary>
public sealed class BridgeClient : IDisposable
{
    private readonly Uri _url;
    private readonly string _deviceId;
    private readonly string _deviceSecret;
    private readonly string _btDeviceName;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    // Bounded so the recording upload is back-pressured all the way to the socket and can
    // never run unbounded ahead of the server's ack.
    private readonly Channel<string> _send = Channel.CreateBounded<string>(32);
    // Recording upload chunks are paced and acked. Pacing lives with the socket so the delay
    // happens while the SEND LOOP is draining this very upload; a caller-owned pacing delay
    // would starve it.
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RecordingAckMsg>> _recordingAcks = new();
    /// <summary>
    /// Makes the check-and-create of the run loop atomic, so concurrent StartAsync calls cannot
    /// start two loops.
    /// </summary>
    private readonly object _startGate = new();

    // 48 KiB raw per chunk (~64 KiB once base64-encoded).
    private const int RecordingChunkBytes = 49152;
    /// <summary>
    /// Example: 3 chunks get 2 gaps of 15 ms. No gap follows the last chunk.
    /// </summary>
    private static readonly TimeSpan RecordingChunkGap = TimeSpan.FromMilliseconds(15);
    private static readonly TimeSpan StableThreshold = TimeSpan.FromSeconds(10);

    public event EventHandler<WelcomeMsg>? OnWelcome;
    public event EventHandler<PairedMsg>? OnPaired;
    public event EventHandler<UnpairedMsg>? OnUnpaired;
    public event EventHandler<PoolStateMsg>? OnPoolState;
    public event EventHandler<PlaceCallMsg>? OnPlaceCall;
    public event EventHandler<HangupMsg>? OnHangup;
    public event EventHandler<SdpMsg>? OnOffer;
    public event EventHandler<IceMsg>? OnIce;
    public event EventHandler<string>? OnStatus;

    public BridgeClient(string deviceId, string deviceSecret, string btDeviceName)
    {
        _url = AppConfig.BridgeWebSocket();
        _deviceId = deviceId;
        _deviceSecret = deviceSecret;
        _btDeviceName = btDeviceName ?? "";
    }

    public Task StartAsync()
    {
        lock (_startGate)
        {
            // A new loop can start only after the previous one has completed, for example after
            // Stop.
            if (_loop is { IsCompleted: false })
                return Task.CompletedTask;

            _cts = new CancellationTokenSource();
            // Not awaited; StartAsync returns before the connection is established.
            _loop = RunLoopAsync(_cts.Token);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uploads a finished recording over the already-open WebSocket.
    ///
    /// Contract:
    /// <list type="bullet">
    /// <item>Device sends <see cref="RecordingUploadMsg"/> frames with sequential
    /// <see cref="RecordingUploadMsg.Seq"/>, <see cref="RecordingUploadMsg.Total"/>,
    /// the recording's <see cref="RecordingUploadMsg.DurationMs"/> and base64 <c>data</c>
    /// in fixed-size chunks.</item>
    /// <item>Server replies <c>recordingAck</c> <c>{Type:"recordingAck",CallId,Ok}</c>
    /// which we surface as the return value.</item>
    /// <item>While <paramref name="isCallActive"/> is true the SENDER stops (returns a deferred
    /// reason) so the bearer stays clear for audio.</item>
    /// </list>
    /// Returns <c>(false, reason)</c> when the server would not take it (reason prefixed "ws: ")
    /// so callers can fall back; "deferred: call active" means requeue and retry.
    /// </summary>
    public async Task<(bool ok, string detail)> TryUploadRecordingAsync(
        string callId, string filePath, long durationMs,
        Func<bool> isCallActive, CancellationToken ct = default)
    {
        // Snapshot, because RunLoopAsync replaces _ws on every reconnect.
        var ws = _ws;
        if (ws == null || ws.State != WebSocketState.Open)
            return (false, "ws not connected");
        if (isCallActive())
            return (false, "deferred: call active");
        if (!File.Exists(filePath))
            return (false, "file missing");

        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(filePath, ct); }
        catch (Exception ex) { return (false, $"{ex.GetType().Name}: {ex.Message}"); }
        if (bytes.Length == 0)
            return (false, "empty file");

        // Ceiling division. Example: 100,000 bytes → 3 chunks of 49,152, 49,152 and 1,696 bytes.
        int total = (bytes.Length + RecordingChunkBytes - 1) / RecordingChunkBytes;

        // Asynchronous continuations keep the uploader's code from running inline on the read loop
        // when DispatchInbound completes the ack.
        var tcs = new TaskCompletionSource<RecordingAckMsg>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Acks are matched by CallId, so only one upload per call may be in flight. The finally
        // removes the entry, so a late ack is dropped and a retry can register again.
        if (!_recordingAcks.TryAdd(callId, tcs))
            return (false, "upload already pending for call");

        try
        {
            // Linked cts, not `ct`: awaiting tcs.Task on ct would strand the waiter forever when
            // no ack arrives (dead socket), which is exactly the fallback case. The timeout
            // scales with the transfer so a slow burst isn't misread as failure.
            var ackTimeout = TimeSpan.FromSeconds(45);
            // Example: 3 chunks → 45 ms + 5 s; with the 45 s ack wait, the deadline is about 50.05
            // s from here. It covers sending as well as the ack.
            var chunkBudget = TimeSpan.FromMilliseconds(total * RecordingChunkGap.TotalMilliseconds) + TimeSpan.FromSeconds(5);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(ackTimeout + chunkBudget);
            // Either the deadline or the caller's token cancels the ack wait, so the await below
            // cannot hang.
            using var reg = timeoutCts.Token.Register(() => tcs.TrySetCanceled(timeoutCts.Token));

            OnStatus?.Invoke(this, $"recording {callId}: uploading over ws ({bytes.Length} bytes, {total} chunk(s))");
            for (int seq = 0; seq < total; seq++)
            {
                timeoutCts.Token.ThrowIfCancellationRequested();

                // A call that starts mid-upload preempts it: return deferred so the caller
                // requeues and retries later, leaving bandwidth for the phone audio.
                if (isCallActive())
                    return (false, "deferred: call active");

                int offset = seq * RecordingChunkBytes;
                int count = Math.Min(RecordingChunkBytes, bytes.Length - offset);
                var chunk = new RecordingUploadMsg
                {
                    CallId = callId,
                    DurationMs = durationMs,
                    Seq = seq,
                    Total = total,
                    Data = Convert.ToBase64String(bytes, offset, count)
                };
                // Waits while 32 messages are queued, so the upload never gets further ahead of
                // the socket than that.
                await SendAsync(chunk, timeoutCts.Token);

                if (seq < total - 1)
                    await Task.Delay(RecordingChunkGap, timeoutCts.Token);
            }
            OnStatus?.Invoke(this, $"recording {callId}: all chunks sent, awaiting ack");

            // The entry was registered before the first chunk was sent, so an early ack is not
            // lost.
            RecordingAckMsg ack = await tcs.Task.ConfigureAwait(false);
            if (ack.Ok)
            {
                OnStatus?.Invoke(this, $"recording {callId}: ws upload acked");
                return (true, $"ws ack ({bytes.Length} bytes)");
            }
            // Code takes precedence over Message in the reported reason.
            var reason = ack.Code ?? ack.Message ?? "rejected";
            return (false, $"ws: {reason} ({bytes.Length} bytes)");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The ack deadline fired (not the caller).
            return (false, $"ws no ack ({bytes.Length} bytes)");
        }
        catch (OperationCanceledException) { return (false, "canceled"); }
        catch (Exception ex) { return (false, $"{ex.GetType().Name}: {ex.Message} ({bytes.Length} bytes)"); }
        finally { _recordingAcks.TryRemove(callId, out _); }
    }

    /// <summary>
    /// The send channel outlives the connection; messages queued while stopped go out if the client
    /// is started again.
    /// </summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Serializes on the caller's thread, then waits for channel space.
    /// </summary>
    public ValueTask SendAsync(object payload, CancellationToken ct = default)
    {
        string json = JsonSerializer.Serialize(payload);
        return _send.Writer.WriteAsync(json, ct);
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        // A connection is only treated as healthy once it has stayed up this long. Shorter-lived
        // connections keep backing off exponentially instead of reconnecting in a tight loop.
        TimeSpan backoff = TimeSpan.FromSeconds(1);

        while (!token.IsCancellationRequested)
        {
            // MinValue means "never connected", so failed connects always count as unstable.
            DateTime connectedAt = DateTime.MinValue;
            try
            {
                using var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                // Published before ConnectAsync; uploads check State == Open, so they wait for the
                // connection.
                _ws = ws;

                OnStatus?.Invoke(this, $"connecting to {_url}");
                await ws.ConnectAsync(_url, token);
                connectedAt = DateTime.UtcNow;
                OnStatus?.Invoke(this, "connected");

                var hello = new HelloMsg
                {
                    Type = "hello",
                    DeviceId = _deviceId,
                    DeviceSecret = _deviceSecret,
                    BtDeviceName = _btDeviceName,
                    Version = "1.0.0"
                };
                // Sent directly rather than through the channel, so hello is always the first
                // frame on each connection, ahead of any queued messages.
                await ws.SendAsync(JsonBytes(hello), WebSocketMessageType.Text, true, token);

                using var connCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                var connToken = connCts.Token;
                var reader = ReadLoopAsync(ws, connToken);
                var writer = WriteLoopAsync(ws, connToken);
                // Whichever loop ends first, the other is cancelled. Their errors are swallowed
                // and the connection is then rebuilt.
                await Task.WhenAny(reader, writer);
                connCts.Cancel();
                try { await Task.WhenAll(reader, writer); } catch { }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                OnStatus?.Invoke(this, "ws error: " + ex.Message);
            }

            // Backoff sequence: 2, 4, 8, 16, 30, 30 s. A connection that stayed up at least 10 s
            // resets the wait to 1 s.
            bool wasStable = connectedAt != DateTime.MinValue &&
                             DateTime.UtcNow - connectedAt >= StableThreshold;
            backoff = wasStable
                ? TimeSpan.FromSeconds(1)
                : TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));

            // Delay throws on cancellation, which exits the loop.
            try { await Task.Delay(backoff, token); } catch { break; }
        }
    }

    private async Task ReadLoopAsync(ClientWebSocket ws, CancellationToken token)
    {
        var buf = new byte[65536];
        using var ms = new MemoryStream();
        while (!token.IsCancellationRequested)
        {
            ms.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buf, token);
                // A Close frame ends the read loop, which tears down the writer and triggers a
                // reconnect.
                if (r.MessageType == WebSocketMessageType.Close) return;
                // A message can span several frames; they are accumulated until EndOfMessage.
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            string json = Encoding.UTF8.GetString(ms.ToArray());
            DispatchInbound(json);
        }
    }

    private async Task WriteLoopAsync(ClientWebSocket ws, CancellationToken token)
    {
        // The channel is never completed here, so this loop ends only by cancellation or a send
        // error.
        while (await _send.Reader.WaitToReadAsync(token))
        {
            while (_send.Reader.TryRead(out var json))
            {
                // Recording chunks are paced inside TryUploadRecordingAsync (see
                // RecordingChunkGap) — a delay at the caller would starve this drain.
                var data = Encoding.UTF8.GetBytes(json);
                await ws.SendAsync(data, WebSocketMessageType.Text, true, token);
            }
        }
    }

    private void DispatchInbound(string json)
    {
        try
        {
            // The envelope is read only for Type; the JSON is then deserialized again into the
            // concrete message. Unknown types are ignored.
            var env = JsonSerializer.Deserialize<WsEnvelope>(json);
            if (env == null) return;
            switch (env.Type)
            {
                case "welcome":
                    OnWelcome?.Invoke(this, JsonSerializer.Deserialize<WelcomeMsg>(json)!); break;
                case "paired":
                    OnPaired?.Invoke(this, JsonSerializer.Deserialize<PairedMsg>(json)!); break;
                case "unpaired":
                    OnUnpaired?.Invoke(this, JsonSerializer.Deserialize<UnpairedMsg>(json)!); break;
                case "poolState":
                    OnPoolState?.Invoke(this, JsonSerializer.Deserialize<PoolStateMsg>(json)!); break;
                case "placeCall":
                    OnPlaceCall?.Invoke(this, JsonSerializer.Deserialize<PlaceCallMsg>(json)!); break;
                case "hangup":
                    OnHangup?.Invoke(this, JsonSerializer.Deserialize<HangupMsg>(json)!); break;
                case "offer":
                    OnOffer?.Invoke(this, JsonSerializer.Deserialize<SdpMsg>(json)!); break;
                case "ice":
                    OnIce?.Invoke(this, JsonSerializer.Deserialize<IceMsg>(json)!); break;
                case "recordingAck":
                    // The cloud's verdict on a chunked recording upload — release whoever is
                    // awaiting this call's ack. An unmatched/late ack is dropped.
                    var ack = JsonSerializer.Deserialize<RecordingAckMsg>(json);
                    if (ack != null && !string.IsNullOrEmpty(ack.CallId) &&
                        _recordingAcks.TryRemove(ack.CallId, out var pending))
                    {
                        pending.TrySetResult(ack);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Event handlers run inside this try, so an exception thrown by a subscriber is also
            // reported as "parse:".
            OnStatus?.Invoke(this, "parse: " + ex.Message);
        }
    }

    private static byte[] JsonBytes(object o) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o));
}
