using System.Net.Http.Json;
using System.Text.Json;
using PhoneAppBridge.Models;
using PhoneAppBridge.Recording;
using PhoneAppBridge.Signaling;

namespace PhoneAppBridge.Tests;

[Collection("cloud")]
public class CloudTests(StubCloudFixture cloud)
{
    private static string NewId() => Guid.NewGuid().ToString("N");

    private static async Task<BridgeClient> ConnectAsync(string deviceId, string secret)
    {
        var client = new BridgeClient(deviceId, secret, "Pixel");
        var answered = new TaskCompletionSource();
        client.OnWelcome += (_, _) => answered.TrySetResult();
        client.OnUnpaired += (_, _) => answered.TrySetResult();
        await client.StartAsync();
        await answered.Task.WaitAsync(TimeSpan.FromSeconds(20));
        return client;
    }

    private static RecordingSpool.Meta ReadMeta(string dir, string callId) =>
        JsonSerializer.Deserialize<RecordingSpool.Meta>(File.ReadAllText(Path.Combine(dir, callId + ".json")))!;

    private sealed record Received(string CallId, int Bytes, string Via);

    private async Task<Received[]> ReceivedAsync() =>
        (await cloud.Http.GetFromJsonAsync<Received[]>("/miniapp/recordings"))!;

    [Fact]
    public async Task Hello_GetsWelcome_AndPushedCallAndPoolStateReachTheClient()
    {
        var id = NewId();
        var secret = await cloud.PairAsync(id, "alice");
        var client = new BridgeClient(id, secret, "Pixel");
        var welcome = new TaskCompletionSource<WelcomeMsg>();
        var call = new TaskCompletionSource<PlaceCallMsg>();
        var pool = new TaskCompletionSource<PoolStateMsg>();
        client.OnWelcome += (_, m) => welcome.TrySetResult(m);
        client.OnPlaceCall += (_, m) => call.TrySetResult(m);
        client.OnPoolState += (_, m) => pool.TrySetResult(m);
        using var _ = client;
        await client.StartAsync();

        var w = await welcome.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(w.Paired);
        Assert.Equal("alice", w.Owner?.Username);
        Assert.True(w.PoolState?.IsReady);

        var placed = await cloud.PostAsync($"/miniapp/devices/{id}/call", new { number = "+4930123456" });
        var pc = await call.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(placed.GetProperty("callId").GetString(), pc.CallId);
        Assert.Equal("+4930123456", pc.Number);

        var until = new DateTime(2026, 12, 24, 8, 0, 0, DateTimeKind.Utc);
        await cloud.PostAsync($"/miniapp/devices/{id}/pool", new { isReady = false, poolBlocked = true, poolBlockedUntil = until, suspectedTodayCount = 3 });
        var ps = (await pool.Task.WaitAsync(TimeSpan.FromSeconds(10))).PoolState!;
        Assert.Equal((false, true, until, 3), (ps.IsReady, ps.PoolBlocked, ps.PoolBlockedUntil, ps.SuspectedTodayCount));
    }

    [Fact]
    public async Task SpooledRecording_IsUploadedOverWebSocketInChunks_AckedAndDeleted()
    {
        var id = NewId();
        var secret = await cloud.PairAsync(id, "bob");
        using var client = await ConnectAsync(id, secret);
        var dir = Path.Combine(TestHome.Dir, "spool-" + NewId());
        using var spool = new RecordingSpool(new RecordingUploadService(() => client, () => false), () => (id, secret), dir);
        spool.Start();

        var ogg = new byte[120_000];
        Random.Shared.NextBytes(ogg);
        var callId = NewId();
        spool.Enqueue(callId, ogg, 4200, id);

        await StubCloudFixture.Until(() => spool.PendingCount() == 0);
        Assert.Empty(Directory.GetFiles(dir));
        var got = (await ReceivedAsync()).Single(r => r.CallId == callId);
        Assert.Equal(("ws", 120_000), (got.Via, got.Bytes));
    }

    [Fact]
    public async Task UploadOnADroppedSocket_StillEndsWhenCanceled()
    {
        var id = NewId();
        var secret = await cloud.PairAsync(id, "hank");
        using var client = await ConnectAsync(id, secret);
        client.OnStatus += (_, m) => { if (m.Contains("uploading over ws")) client.Stop(); };
        var path = Path.Combine(TestHome.Dir, NewId() + ".ogg");
        File.WriteAllBytes(path, new byte[100 * 49152]);

        var upload = client.TryUploadRecordingAsync(NewId(), path, 1000, () => false, new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token);
        Assert.Equal((false, "canceled"), await upload.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task RefusedUpload_FallsBackToHttp_OrBacksOffWithTheAttemptInTheSidecar()
    {
        var id = NewId();
        var secret = await cloud.PairAsync(id, "carol");
        using var client = await ConnectAsync(id, "wrong-secret");   // socket open, device unknown to it
        var dir = Path.Combine(TestHome.Dir, "spool-" + NewId());
        var httpSecret = secret;
        using var spool = new RecordingSpool(new RecordingUploadService(() => client, () => false), () => (id, httpSecret), dir);
        spool.Start();

        var accepted = NewId();
        spool.Enqueue(accepted, new byte[] { 1, 2, 3 }, 100, id);
        await StubCloudFixture.Until(() => spool.PendingCount() == 0);
        Assert.Equal("http", (await ReceivedAsync()).Single(r => r.CallId == accepted).Via);

        httpSecret = "also-wrong";
        var refused = NewId();
        spool.Enqueue(refused, new byte[] { 4, 5, 6 }, 100, id);
        await StubCloudFixture.Until(() => ReadMeta(dir, refused).Attempts == 1);
        var meta = ReadMeta(dir, refused);
        Assert.Contains("ws: unknown_device", meta.LastError);
        Assert.Contains("http 401", meta.LastError);
        Assert.True(meta.NextAttemptUtc > DateTime.UtcNow.AddSeconds(20));
        Assert.DoesNotContain(await ReceivedAsync(), r => r.CallId == refused);
    }

    [Fact]
    public async Task UploadDuringACall_IsDeferredWithoutCountingAnAttempt()
    {
        var id = NewId();
        var secret = await cloud.PairAsync(id, "dave");
        using var client = await ConnectAsync(id, secret);
        var dir = Path.Combine(TestHome.Dir, "spool-" + NewId());
        using var spool = new RecordingSpool(new RecordingUploadService(() => client, () => true), () => (id, secret), dir);
        spool.Start();

        var callId = NewId();
        spool.Enqueue(callId, new byte[] { 1, 2, 3 }, 100, id);
        await StubCloudFixture.Until(() => ReadMeta(dir, callId).NextAttemptUtc > DateTime.UtcNow.AddSeconds(5));
        var meta = ReadMeta(dir, callId);
        Assert.Equal((0, null), (meta.Attempts, meta.LastError));
        Assert.DoesNotContain(await ReceivedAsync(), r => r.CallId == callId);
    }
}
