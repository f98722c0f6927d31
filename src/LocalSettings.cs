/*
 * Stores string settings in the Windows app local settings store and mirrors a fixed set of
 * identity keys into a JSON file under the user profile, so those keys can be recovered from disk.
 * Get and Set prefer the packaged store and fall back to the file when it throws.
 * MigratePersistentToDisk seeds the file from the store or from an older settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PhoneAppBridge;

public static class LocalSettings
{
    /// <summary>
    /// The identity file holds mirrored persistent keys, plus any key written while the packaged
    /// store was throwing.
    /// </summary>
    private static readonly string FallbackPath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "PhoneAppBridge",
            "identity.json");

    /// <summary>
    /// The older settings file is read only by migration, as a second source after the packaged
    /// store.
    /// </summary>
    private static readonly string LegacyFallbackPath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PhoneAppBridge",
            "settings.json");

    private static readonly string[] PersistentKeys = { "deviceId", "deviceSecret", "deviceCountry", "tosVersion", "hfpDeviceId" };

    public static void MigratePersistentToDisk()
    {
        // The legacy file is read once, but the current file is re-read for each key so each write
        // builds on the previous one.
        var legacy = ReadJson(LegacyFallbackPath);
        foreach (var key in PersistentKeys)
        {
            try
            {
                var existing = ReadFallback();
                // A non-empty value already on disk wins, so migration never overwrites it.
                if (existing.TryGetValue(key, out var current) && !string.IsNullOrEmpty(current))
                    continue;
                string? value = null;
                try
                {
                    if (Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out var o) && o != null)
                        value = o.ToString();
                }
                catch { }
                // The legacy value is used only when the store gave no non-empty value or threw.
                if (string.IsNullOrEmpty(value) && legacy.TryGetValue(key, out var lv) && !string.IsNullOrEmpty(lv))
                    value = lv;
                if (string.IsNullOrEmpty(value))
                    continue;
                existing[key] = value!;
                WriteFallback(existing);
            }
            catch { }
        }
    }

    public static string? Get(string key)
    {
        string? fromLocal = null;
        try
        {
            if (Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out var o))
                fromLocal = o?.ToString();
        }
        catch
        {
            // When the store throws, non-persistent keys are served from the file, while
            // persistent keys drop through to the file lookup below.
            if (!IsPersistent(key))
                return ReadFallback().TryGetValue(key, out var fromFile) ? fromFile : null;
        }

        if (!string.IsNullOrEmpty(fromLocal)) return fromLocal;

        // A non-persistent key with no store value returns null without consulting the file.
        if (!IsPersistent(key)) return null;
        if (!ReadFallback().TryGetValue(key, out var persisted) || string.IsNullOrEmpty(persisted))
            return null;
        try
        {
            // Copies the disk value back into the store so later reads find it there; a failure
            // here still returns the value.
            Windows.Storage.ApplicationData.Current.LocalSettings.Values[key] = persisted;
        }
        catch { }
        return persisted;
    }

    public static void Set(string key, string? value)
    {
        try
        {
            if (value == null) Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(key);
            else Windows.Storage.ApplicationData.Current.LocalSettings.Values[key] = value;
            // Persistent keys continue past the try to be mirrored on disk, and null removes them
            // from both places.
            if (!IsPersistent(key)) return;
        }
        catch
        {
            // If the store failed, non-persistent keys go to the file instead, and persistent ones
            // reach the shared mirror step.
            if (!IsPersistent(key))
            {
                var dict = ReadFallback();
                if (value == null) dict.Remove(key); else dict[key] = value;
                WriteFallback(dict);
                return;
            }
        }
        if (!IsPersistent(key)) return;
        var fallbackDict = ReadFallback();
        if (value == null) fallbackDict.Remove(key); else fallbackDict[key] = value;
        WriteFallback(fallbackDict);
    }

    private static bool IsPersistent(string key)
    {
        foreach (var k in PersistentKeys)
            if (k == key) return true;
        return false;
    }

    private static Dictionary<string, string> ReadFallback() => ReadJson(FallbackPath);

    private static Dictionary<string, string> ReadJson(string path)
    {
        try
        {
            if (!File.Exists(path)) return new Dictionary<string, string>();
            var json = File.ReadAllText(path);
            // A missing file, unreadable content or JSON null all yield an empty dictionary, so
            // callers never get null.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    private static void WriteFallback(Dictionary<string, string> dict)
    {
        try
        {
            // Creates the folder on demand; any IO error is swallowed, so a failed write goes
            // unreported.
            Directory.CreateDirectory(Path.GetDirectoryName(FallbackPath)!);
            File.WriteAllText(FallbackPath, JsonSerializer.Serialize(dict));
        }
        catch { }
    }
}
