/*
 * Connects to a device through the HFP AT client and runs the service level connection. It then
 * sends AT+COPS?, AT+CIMI, AT+CGMI and AT+CNUM and builds a Result from the replies. The operator
 * name or numeric code comes from the +COPS reply. When no name is found, MCC and MNC are taken
 * from the first digits of the IMSI. A failed connection returns null. Any exception is logged and
 * also returns null. The log line masks the IMSI.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace PhoneAppBridge.Hfp;
public static class HfpCarrierQuery
{
    public static async Task<Result?> TryDetectAsync(string containerId, string deviceNameHint, Action<string>? log, CancellationToken ct = default)
    {
        try
        {
            await using var client = await HfpAtClient.ConnectAsync(containerId, deviceNameHint, log, ct);
            // A null client means no connection was made. The await using disposes the client on
            // every exit path.
            if (client is null) return null;
            await client.RunServiceLevelConnectionAsync(log, ct);
            string cops = await client.SendCommandAsync("AT+COPS?", log, ct);
            string cimi = await client.SendCommandAsync("AT+CIMI", log, ct);
            string cgmi = await client.SendCommandAsync("AT+CGMI", log, ct);
            string cnum = await client.SendCommandAsync("AT+CNUM", log, ct);
            // RawJSON keeps all four raw replies. The AT+CNUM reply is stored only here.
            var result = new Result { Manufacturer = ExtractLine(cgmi), IMSI = ExtractLine(cimi), RawJSON = JsonSerializer.Serialize(new { cops, cimi, cgmi, cnum }) };
            ParseCops(cops, result);
            // A numeric operator leaves Name empty, so its MCC and MNC are overwritten here. For
            // example, IMSI "12345678" gives MCC "123" and MNC "45". The MNC is always two digits.
            if (string.IsNullOrEmpty(result.Name) && !string.IsNullOrEmpty(result.IMSI) && result.IMSI.Length >= 5)
            { result.MCC = result.IMSI[..3]; result.MNC = result.IMSI.Length >= 5 ? result.IMSI.Substring(3, 2) : ""; }
            log?.Invoke($"HFP carrier: name={result.Name} mcc={result.MCC} mnc={result.MNC} imsi={MaskImsi(result.IMSI)}");
            return result;
        }
        catch (Exception ex) { log?.Invoke($"HFP carrier query failed: {ex.Message}"); return null; }
    }
    private static void ParseCops(string resp, Result result)
    {
        int idx = resp.IndexOf("+COPS:", StringComparison.OrdinalIgnoreCase); if (idx < 0) return;
        // Only the first line after "+COPS:" is split on commas. For example, '+COPS:
        // 0,0,"Name",7' gives "Name" and "7" at indexes 2 and 3.
        string[] parts = resp[idx..].Split(new[] { '\r', '\n' })[0].Split(',');
        if (parts.Length < 3) return;
        string oper = parts[2].Trim().Trim('"');
        // A numeric operator of five or more digits is split into a three-digit MCC and the
        // remaining MNC. For example, "12345" gives "123" and "45".
        if (oper.All(char.IsDigit) && oper.Length >= 5) { result.MCC = oper[..3]; result.MNC = oper[3..]; }
        else result.Name = oper;
        if (parts.Length >= 4 && int.TryParse(parts[3].Trim(), out int act))
            result.AccessTechnology = act switch { 0 => "GSM", 2 => "UTRAN", 7 => "LTE", _ => "" };
    }
    private static string ExtractLine(string resp)
    {
        // Prefer non-blank lines that aren't echo, OK/ERROR, or metadata (+).
        foreach (string raw in resp.Split(new[] { '\r', '\n' }))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("AT", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("OK", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("+", StringComparison.Ordinal)) continue;
            // Returns the first line that is not an echo, status or "+" line, with surrounding
            // quotes removed.
            return line.Trim('"');
        }
        // Fallback: handle +CIMI / +CNUM responses
        foreach (string raw in resp.Split(new[] { '\r', '\n' }))
        {
            string line = raw.Trim();
            // Strips the six-character "+CIMI:" prefix. A +CNUM line is returned whole.
            if (line.StartsWith("+CIMI:", StringComparison.OrdinalIgnoreCase)) return line[6..].Trim();
            if (line.StartsWith("+CNUM:", StringComparison.OrdinalIgnoreCase)) return line;
        }
        // Returns an empty string when no line matches.
        return "";
    }
    private static string MaskImsi(string imsi)
        => string.IsNullOrEmpty(imsi) || imsi.Length < 6 ? imsi : imsi[..3] + new string('*', imsi.Length - 6) + imsi[^3..];
    public sealed class Result
    {
        public string Name { get; set; } = "";
        public string MCC { get; set; } = "";
        public string MNC { get; set; } = "";
        public string AccessTechnology { get; set; } = "";
        public string IMSI { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string RawJSON { get; set; } = "";
    }
}
