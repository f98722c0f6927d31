namespace PhoneAppBridge;

/// <summary>
/// Compile-time feature switches for this Bridge build.
/// </summary>
public static class BuildFeatures
{
    public const bool CanSkipBluetoothPreflight = false;
    public const bool TestToneToPhone = false;
}
