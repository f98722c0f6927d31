using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace PhoneAppBridge.Tests;

/// <summary>The stub cloud on a free loopback port; BRIDGE_API_URL points the app at it.</summary>
public sealed class StubCloudFixture : IAsyncLifetime
{
    private WebApplication _app = null!;
    public HttpClient Http { get; private set; } = null!;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose the port, and _app.Urls reports the real one after StartAsync.
        _app = StubCloud.Cloud.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();
        Url = _app.Urls.First();
        Environment.SetEnvironmentVariable("BRIDGE_API_URL", Url);
        Http = new HttpClient { BaseAddress = new Uri(Url) };
    }

    // Bridge clients stay connected to the end: do not wait for them to leave.
    public async Task DisposeAsync() => await _app.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token);

    public async Task<JsonElement> PostAsync(string path, object body)
    {
        var resp = await Http.PostAsJsonAsync(path, body);
        // A non-2xx reply throws, so the test fails at the call that caused it.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A device with a fresh secret, claimed by <paramref name="owner"/> unless null.</summary>
    public async Task<string> PairAsync(string deviceId, string? owner)
    {
        var token = await PostAsync("/v1/pair/token", new { deviceId, country = "DE", btDeviceName = "Pixel" });
        if (owner != null)
            await PostAsync("/miniapp/claim", new { shortCode = token.GetProperty("shortCode").GetString(), username = owner });
        return token.GetProperty("deviceSecret").GetString()!;
    }

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        bool Met() { try { return condition(); } catch { return false; } }   // e.g. a sidecar being rewritten
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !Met() && DateTime.UtcNow < end;)
            await Task.Delay(50);
        // The condition is checked once more without the catch, so a lingering exception shows up
        // as the failure.
        Assert.True(condition());
    }
}

/// <summary>
/// Every class in this collection shares one stub cloud, started once.
/// </summary>
[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<StubCloudFixture> { }
