using System.Net.Http.Json;

namespace PhoneAppBridge.Pairing;

public sealed record PairTokenResult(string DeviceSecret, string PairToken, string ShortCode);

/// <summary>The cloud's HTTP calls for the owner Terms of Service and for pairing the device.</summary>
public sealed class PairingService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private sealed record TosVersion(string Version);

    /// <summary>The current owner terms version, or null when the cloud cannot be reached.</summary>
    public async Task<string?> FetchTosVersionAsync()
    {
        try
        {
            var r = await Http.GetFromJsonAsync<TosVersion>(AppConfig.Endpoint("/v1/legal/owner-terms/version"));
            return r?.Version;
        }
        catch (Exception ex)
        {
            Logger.Warn("pairing: terms version unavailable: " + ex.Message);
            return null;
        }
    }

    public async Task<bool> AcceptTosAsync(string deviceId, string version)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(AppConfig.Endpoint("/v1/legal/owner-terms/accept"), new { deviceId, version });
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Logger.Warn("pairing: accepting the terms failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Asks for a device secret and a pair token / short code; null on failure.</summary>
    public async Task<PairTokenResult?> RequestPairTokenAsync(string deviceId, string country, string btDeviceName)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(AppConfig.Endpoint("/v1/pair/token"), new { deviceId, country, btDeviceName });
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"pairing: token refused ({(int)resp.StatusCode})");
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<PairTokenResult>();
        }
        catch (Exception ex)
        {
            Logger.Warn("pairing: token request failed: " + ex.Message);
            return null;
        }
    }
}
