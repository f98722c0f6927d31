using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubCloud;

public sealed record PoolState(bool IsReady, bool PoolBlocked, DateTime? PoolBlockedUntil, int SuspectedTodayCount);
public sealed record Recording(string DeviceId, string CallId, long DurationMs, int Bytes, string Via);
public sealed record PairRequest(string DeviceId, string Country, string? BtDeviceName);
public sealed record TosAccept(string DeviceId, string Version);
public sealed record Claim(string? ShortCode, string? PairToken, string Username);
public sealed record CallRequest(string Number);
public sealed record HangupRequest(string CallId);

public sealed class Device(string id)
{
    public string Id { get; } = id;
    public string Secret = "", PairToken = "", ShortCode = "";
    public string? Owner;
    public PoolState Pool = new(true, false, null, 0);
    public Connection? Socket;
}

/// <summary>One device's WebSocket; sends are serialized because HTTP handlers push too.</summary>
public sealed class Connection(WebSocket ws)
{
    private readonly SemaphoreSlim _send = new(1, 1);

    public async Task SendAsync(object message)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        await _send.WaitAsync();
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _send.Release(); }
    }

    public async Task<JsonNode?> ReceiveAsync(CancellationToken ct)
    {
        var buf = new byte[65536];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        try { return JsonNode.Parse(ms.ToArray()) ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }
}

public static class Cloud
{
    private sealed class Upload(int total)
    {
        public readonly int Total = total;
        public int Next;
        public readonly MemoryStream Data = new();
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        var terms = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "owner-terms.en.md"));
        var termsVersion = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(terms)))[..12].ToLowerInvariant();
        var countriesJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "countries.json"));
        var countryCodes = JsonNode.Parse(countriesJson)!["countries"]!.AsArray().Select(c => (string)c!["code"]!).ToHashSet();
        var devices = new ConcurrentDictionary<string, Device>();
        var tosAccepted = new ConcurrentDictionary<string, string>();
        var recordings = new ConcurrentQueue<Recording>();

        Device? Authenticate(string? id, string? secret) =>
            id != null && devices.TryGetValue(id, out var d) && d.Secret != "" && d.Secret == secret ? d : null;
        static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        static async Task<bool> Push(Device d, object message)
        {
            if (d.Socket is not { } s) return false;
            try { await s.SendAsync(message); return true; } catch { return false; }
        }

        app.MapGet("/v1/legal/owner-terms/version", () => new { version = termsVersion });
        app.MapGet("/legal/owner-terms.en.md", () => Results.Text(terms, "text/markdown"));
        app.MapPost("/v1/legal/owner-terms/accept", (TosAccept a) =>
        {
            if (string.IsNullOrEmpty(a.DeviceId) || a.Version != termsVersion)
                return Results.BadRequest(new { error = "unknown device or stale terms version" });
            tosAccepted[a.DeviceId] = a.Version;
            return Results.Ok(new { ok = true });
        });
        app.MapGet("/v1/countries", () => Results.Text(countriesJson, "application/json"));

        app.MapPost("/v1/pair/token", (PairRequest p) =>
        {
            if (string.IsNullOrEmpty(p.DeviceId) || !countryCodes.Contains(p.Country))
                return Results.BadRequest(new { error = "deviceId and a known country are required" });
            var d = devices.GetOrAdd(p.DeviceId, id => new Device(id));
            d.Secret = Token();
            d.PairToken = Token();
            d.ShortCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            d.Owner = null;
            return Results.Ok(new { deviceSecret = d.Secret, pairToken = d.PairToken, shortCode = d.ShortCode });
        });

        app.MapPost("/v1/recordings", async (HttpRequest req, string callId, long durationMs) =>
        {
            var d = Authenticate(req.Headers["X-Device-Id"], req.Headers["X-Device-Secret"]);
            if (d == null) return Results.Unauthorized();
            using var body = new MemoryStream();
            await req.Body.CopyToAsync(body);
            if (body.Length == 0) return Results.BadRequest(new { error = "empty recording" });
            recordings.Enqueue(new Recording(d.Id, callId, durationMs, (int)body.Length, "http"));
            return Results.Ok(new { ok = true });
        });

        app.Map("/v1/bridge", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new Connection(ws);
            Device? device = null;
            var uploads = new Dictionary<string, Upload>();
            try
            {
                while (await conn.ReceiveAsync(ctx.RequestAborted) is { } m)
                {
                    switch ((string?)m["Type"])
                    {
                        case "hello":
                            device = Authenticate((string?)m["DeviceId"], (string?)m["DeviceSecret"]);
                            if (device == null) { await conn.SendAsync(new { Type = "unpaired" }); break; }
                            device.Socket = conn;
                            await conn.SendAsync(new
                            {
                                Type = "welcome", Paired = device.Owner != null,
                                Owner = device.Owner == null ? null : new { Username = device.Owner }, PoolState = device.Pool
                            });
                            break;
                        case "recordingUpload":
                            var callId = (string?)m["CallId"] ?? "";
                            object Refuse(string code, string message) =>
                                new { Type = "recordingAck", CallId = callId, Ok = false, Code = code, Message = message };
                            if (device == null) { await conn.SendAsync(Refuse("unknown_device", "send hello with a valid secret first")); break; }
                            int seq = (int?)m["Seq"] ?? -1, total = (int?)m["Total"] ?? 0;
                            if (seq == 0) uploads[callId] = new Upload(total);
                            if (!uploads.TryGetValue(callId, out var u) || seq != u.Next || total != u.Total)
                            {
                                uploads.Remove(callId);
                                await conn.SendAsync(Refuse("out_of_sequence", $"chunk {seq} of {total} out of sequence"));
                                break;
                            }
                            u.Data.Write(Convert.FromBase64String((string?)m["Data"] ?? ""));
                            if (++u.Next < u.Total) break;
                            uploads.Remove(callId);
                            recordings.Enqueue(new Recording(device.Id, callId, (long?)m["DurationMs"] ?? 0, (int)u.Data.Length, "ws"));
                            await conn.SendAsync(new { Type = "recordingAck", CallId = callId, Ok = true });
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            finally { if (device?.Socket == conn) device.Socket = null; }
        });

        // The Mini App user's side.
        var mini = app.MapGroup("/miniapp");
        mini.MapPost("/claim", async (Claim c) =>
        {
            var d = devices.Values.FirstOrDefault(x =>
                (x.ShortCode != "" && x.ShortCode == c.ShortCode) || (x.PairToken != "" && x.PairToken == c.PairToken));
            if (d == null || string.IsNullOrWhiteSpace(c.Username)) return Results.NotFound();
            d.Owner = c.Username;
            d.ShortCode = d.PairToken = "";
            return Results.Ok(new { deviceId = d.Id, delivered = await Push(d, new { Type = "paired", Owner = new { Username = d.Owner } }) });
        });
        mini.MapPost("/devices/{id}/call", async (string id, CallRequest c) =>
        {
            if (!devices.TryGetValue(id, out var d) || d.Owner == null) return Results.NotFound();
            var callId = Guid.NewGuid().ToString("N");
            return Results.Ok(new { callId, delivered = await Push(d, new { Type = "placeCall", CallId = callId, c.Number }) });
        });
        mini.MapPost("/devices/{id}/hangup", async (string id, HangupRequest h) =>
            devices.TryGetValue(id, out var d)
                ? Results.Ok(new { delivered = await Push(d, new { Type = "hangup", h.CallId }) })
                : Results.NotFound());
        mini.MapPost("/devices/{id}/pool", async (string id, PoolState p) =>
        {
            if (!devices.TryGetValue(id, out var d)) return Results.NotFound();
            d.Pool = p;
            return Results.Ok(new { delivered = await Push(d, new { Type = "poolState", PoolState = p }) });
        });
        mini.MapPost("/devices/{id}/unpair", async (string id) =>
        {
            if (!devices.TryGetValue(id, out var d)) return Results.NotFound();
            d.Owner = null;
            d.Secret = "";
            return Results.Ok(new { delivered = await Push(d, new { Type = "unpaired" }) });
        });
        mini.MapGet("/recordings", () => recordings.ToArray());
        return app;
    }
}
