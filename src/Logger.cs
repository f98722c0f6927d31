/*
 * Appends timestamped lines to one log file, whose location is chosen once when the class is first
 * used: the app's packaged local folder, or a PhoneAppBridge folder under local app data when that
 * lookup throws.
 */
using System;
using System.IO;

namespace PhoneAppBridge;

public static class Logger
{
    private static readonly string LogPath =
        Path.Combine(ResolveDir(), "bridge.log");

    private static string ResolveDir()
    {
        try
        {
            return Windows.Storage.ApplicationData.Current.LocalFolder.Path;
        }
        catch
        {
            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PhoneAppBridge");
            try { Directory.CreateDirectory(fallback); } catch { }
            return fallback;
        }
    }

    public static string FilePath => LogPath;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Error(string message, Exception ex) => Write("ERROR", message + " :: " + ex);

    private static readonly object Gate = new();

    private static void Write(string level, string message)
    {
        try
        {
            // Timestamps are UTC with millisecond precision and a trailing Z.
            var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z [{level}] {message}{Environment.NewLine}";
            // The lock serializes appends from threads in this process; failures are dropped so
            // logging never throws to callers.
            lock (Gate) File.AppendAllText(LogPath, line);
        }
        catch { }
    }
}
