namespace PhoneAppBridge.Tests;

public class LocalTests
{
    [Fact]
    public void LocalSettings_KeepsPersistentKeysInItsFile_AndMigratesLegacyValues()
    {
        var identity = Path.Combine(TestHome.Dir, "PhoneAppBridge", "identity.json");
        var legacyDir = Path.Combine(TestHome.Dir, ".local", "share", "PhoneAppBridge");
        Directory.CreateDirectory(legacyDir);
        File.WriteAllText(Path.Combine(legacyDir, "settings.json"), "{\"hfpDeviceId\":\"legacy-phone\",\"other\":\"x\"}");

        LocalSettings.Set("hfpDeviceId", null);
        LocalSettings.MigratePersistentToDisk();
        Assert.Equal("legacy-phone", LocalSettings.Get("hfpDeviceId"));

        LocalSettings.Set("deviceCountry", "DE");
        Assert.Equal("DE", LocalSettings.Get("deviceCountry"));
        Assert.Contains("\"deviceCountry\":\"DE\"", File.ReadAllText(identity));
        Assert.Contains("legacy-phone", File.ReadAllText(identity));
        Assert.Null(LocalSettings.Get("other"));

        LocalSettings.Set("deviceCountry", null);
        Assert.Null(LocalSettings.Get("deviceCountry"));
        LocalSettings.Set("hfpDeviceId", null);
    }

    [Fact]
    public void Logger_AppendsLinesToItsFile()
    {
        var marker = Guid.NewGuid().ToString("N");
        Logger.Info("first " + marker);
        Logger.Error("second " + marker, new InvalidOperationException("boom"));
        var lines = File.ReadAllLines(Logger.FilePath).Where(l => l.Contains(marker)).ToList();
        Assert.Equal(2, lines.Count);
        Assert.Contains("[INFO] first", lines[0]);
        Assert.Contains("[ERROR] second", lines[1]);
        Assert.Contains("boom", lines[1]);
    }
}
