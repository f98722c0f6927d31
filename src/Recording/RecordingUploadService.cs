using PhoneAppBridge.Signaling;

namespace PhoneAppBridge.Recording;

/// <summary>
/// Uploads a spooled recording: over the open bridge WebSocket first, and over HTTP
/// (<c>POST /v1/recordings</c>) when the socket cannot take it. A "deferred…" answer (a call
/// is active) is handed back as it is so the spool retries later.
/// </summary>
public sealed class RecordingUploadService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    private readonly Func<BridgeClient?> _client;
    private readonly Func<bool> _isCallActive;

    public RecordingUploadService(Func<BridgeClient?> client, Func<bool> isCallActive)
    {
        _client = client;
        _isCallActive = isCallActive;
    }

    public async Task<(bool ok, string detail)> TryUploadFileAsync(
        string path, string callId, long durationMs, string deviceId, string deviceSecret,
        CancellationToken ct = default)
    {
        var ws = "ws: no bridge client";
        var client = _client();
        if (client != null)
        {
            var (ok, detail) = await client.TryUploadRecordingAsync(callId, path, durationMs, _isCallActive, ct);
            if (ok || detail.StartsWith("deferred", StringComparison.OrdinalIgnoreCase))
                return (ok, detail);
            ws = detail;
        }

        try
        {
            var url = AppConfig.Endpoint(
                $"/v1/recordings?callId={Uri.EscapeDataString(callId)}&durationMs={durationMs}");
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("X-Device-Id", deviceId);
            req.Headers.Add("X-Device-Secret", deviceSecret);
            var bytes = await File.ReadAllBytesAsync(path, ct);
            req.Content = new ByteArrayContent(bytes);
            req.Content.Headers.ContentType = new("audio/ogg");
            using var resp = await Http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
                return (true, $"http {(int)resp.StatusCode} ({bytes.Length} bytes)");
            return (false, $"{ws}; http {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            return (false, $"{ws}; http {ex.GetType().Name}: {ex.Message}");
        }
    }
}
