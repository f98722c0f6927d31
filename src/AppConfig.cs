namespace PhoneAppBridge;

/// <summary>
/// Where the cloud broker lives: one base address from the environment variable
/// <c>BRIDGE_API_URL</c> (default <c>http://localhost:5080</c>).
/// </summary>
public static class AppConfig
{
    public const string DefaultBaseUrl = "http://localhost:5080";

    private static string BaseUrl()
    {
        var url = Environment.GetEnvironmentVariable("BRIDGE_API_URL");
        return (string.IsNullOrWhiteSpace(url) ? DefaultBaseUrl : url.Trim()).TrimEnd('/');
    }

    public static string Endpoint(string path) => BaseUrl() + "/" + path.TrimStart('/');

    public static Uri BridgeWebSocket()
    {
        var b = new UriBuilder(Endpoint("/v1/bridge"));
        b.Scheme = b.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return b.Uri;
    }
}
