using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PhoneAppBridge.Tests;

/// <summary>
/// Points the user profile at a fresh folder so settings, logs and recordings stay in it. And, as
/// there is no WinRT here, makes every WinRT activation fail at once: without that WinRT.Runtime
/// leaves a half-built module behind whose finalizer crashes the test host.
/// </summary>
internal static class TestHome
{
    /// <summary>
    /// A per-run folder keeps runs from seeing each other's settings or recordings.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pab-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// This runs before any test code, so every profile lookup already sees these paths.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that does not exist yet.
        var localAppData = Directory.CreateDirectory(Path.Combine(Dir, ".local", "share")).FullName;
        // On Unix, .NET builds the user profile from HOME and LocalApplicationData from
        // XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("HOME", Dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", localAppData);
        WinRT.ActivationFactory.ActivationHandler = (name, _) => throw new PlatformNotSupportedException("no WinRT for " + name);
    }
}
