using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using PhoneAppBridge.Models;
using PhoneAppBridge.Pairing;
using PhoneAppBridge.Recording;
using static PhoneAppBridge.BridgePairState;

namespace PhoneAppBridge.Tests;

[Collection("cloud")]
public class BridgeServiceTests(StubCloudFixture cloud)
{
    private readonly ConcurrentQueue<BridgePairState> _states = new();

    /// <summary>A bridge as a first start makes it: a new device id, nothing chosen yet.</summary>
    private BridgeService NewBridge()
    {
        foreach (var key in new[] { "deviceId", "deviceSecret", "deviceCountry", "hfpDeviceId" })
            LocalSettings.Set(key, null);
        var bridge = new BridgeService();
        bridge.OnPairStateChanged += (_, s) => _states.Enqueue(s);
        return bridge;
    }

    private async Task<BridgeService> PairedBridgeAsync(string owner)
    {
        var bridge = NewBridge();
        await bridge.ConfirmCountryAsync("DE");
        await cloud.PostAsync("/miniapp/claim", new { shortCode = bridge.ShortCode, username = owner });
        await StubCloudFixture.Until(() => _states.Contains(Paired));
        return bridge;
    }

    [Fact]
    public async Task ConfirmCountry_WaitsForClaimWithItsCodes_ThenTheClaimPairsWithTheOwner()
    {
        var bridge = NewBridge();
        await bridge.ConfirmCountryAsync("DE");

        Assert.Equal(new[] { RequestingToken, WaitingForClaim }, _states);
        Assert.Matches("^[0-9]{6}$", bridge.ShortCode);
        Assert.False(string.IsNullOrEmpty(bridge.PairToken));
        Assert.Equal(LocalSettings.Get("deviceId"), bridge.DeviceId);
        Assert.False(string.IsNullOrEmpty(LocalSettings.Get("deviceSecret")));
        Assert.Equal("DE", bridge.DeviceCountry);

        await cloud.PostAsync("/miniapp/claim", new { pairToken = bridge.PairToken, username = "erin" });
        await StubCloudFixture.Until(() => _states.Contains(Paired));
        Assert.Equal("erin", bridge.Owner?.Username);
    }

    [Fact]
    public async Task PushedPoolState_ReachesTheWindow_AndUnpairedForgetsSecretAndCountry()
    {
        var bridge = await PairedBridgeAsync("frank");
        PoolStateInfo? pushed = null;
        bridge.OnPoolStateChanged += (_, p) => pushed = p;

        await cloud.PostAsync($"/miniapp/devices/{bridge.DeviceId}/pool", new { isReady = false, poolBlocked = false, suspectedTodayCount = 2 });
        await StubCloudFixture.Until(() => pushed != null);
        Assert.Same(pushed, bridge.PoolState);
        Assert.Equal((false, 2), (pushed!.IsReady, pushed.SuspectedTodayCount));

        await cloud.PostAsync($"/miniapp/devices/{bridge.DeviceId}/unpair", new { });
        await StubCloudFixture.Until(() => _states.Last() == SelectCountry);
        Assert.Null(LocalSettings.Get("deviceSecret"));
        Assert.Null(LocalSettings.Get("deviceCountry"));
        Assert.Null(bridge.Owner);
    }

    [Fact]
    public async Task PlaceCallThatCannotDial_EndsAtOnce_LeavingNoRecording()
    {
        var bridge = await PairedBridgeAsync("gina");
        var calls = new ConcurrentQueue<string>();
        bridge.OnCallStateChanged += (_, s) => calls.Enqueue(s);

        var placed = await cloud.PostAsync($"/miniapp/devices/{bridge.DeviceId}/call", new { number = "+4930999" });
        Assert.True(placed.GetProperty("delivered").GetBoolean());
        await StubCloudFixture.Until(() => calls.Contains("ended"));
        Assert.DoesNotContain("dialing", calls);
        Assert.Empty(Directory.GetFiles(RecordingSpool.DefaultDir(), placed.GetProperty("callId").GetString() + ".*"));
    }

    [Fact]
    public async Task Preflight_WithoutAChosenPhoneShowsTheDevices_AndOnThisMachineFailsWithDetails()
    {
        var bridge = NewBridge();
        IReadOnlyList<Hfp.HfpDeviceInfo>? devices = null;
        PreflightResult? result = null;
        bridge.OnHfpDevicesEnumerated += (_, d) => devices = d;
        bridge.OnPreflight += (_, r) => result = r;

        await bridge.ProceedAfterTosAsync();
        Assert.Empty(devices!);
        Assert.Equal(SelectHfpDevice, _states.Last());
        Assert.Null(result);

        LocalSettings.Set("hfpDeviceId", "phone-1");
        await bridge.RetryPreflightAsync();
        Assert.False(result!.Ok);
        Assert.False(result.PhoneConnected);
        Assert.Contains("HFP start failed", result.PhoneDetail);
        Assert.False(result.AudioReady);
        Assert.False(string.IsNullOrEmpty(result.AudioDetail));
        Assert.Equal(PreflightFailed, _states.Last());
    }

    [Fact]
    public async Task TosVersion_MatchesTheCloud_AndIsNullWhenTheCloudIsDown()
    {
        var served = await cloud.Http.GetFromJsonAsync<JsonElement>("/v1/legal/owner-terms/version");
        Assert.Equal(served.GetProperty("version").GetString(), await new PairingService().FetchTosVersionAsync());

        Environment.SetEnvironmentVariable("BRIDGE_API_URL", "http://127.0.0.1:9");
        try { Assert.Null(await new PairingService().FetchTosVersionAsync()); }
        finally { Environment.SetEnvironmentVariable("BRIDGE_API_URL", cloud.Url); }
    }
}
