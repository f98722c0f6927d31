using System.Runtime.InteropServices;

namespace PhoneAppBridge.Hfp;

/// <summary>
/// Enables the Hands-Free service of a paired Bluetooth device through the classic Windows
/// Bluetooth API (bthprops.cpl). Returns false where the API or the device is missing.
/// </summary>
public static class BluetoothServiceEnabler
{
    private static readonly Guid HandsfreeServiceClass = new("0000111E-0000-1000-8000-00805F9B34FB");
    private const uint BLUETOOTH_SERVICE_ENABLE = 0x01;

    [StructLayout(LayoutKind.Sequential)]
    private struct BLUETOOTH_DEVICE_SEARCH_PARAMS
    {
        public uint dwSize;
        public int fReturnAuthenticated;
        public int fReturnRemembered;
        public int fReturnUnknown;
        public int fReturnConnected;
        public int fIssueInquiry;
        public byte cTimeoutMultiplier;
        public IntPtr hRadio;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BLUETOOTH_DEVICE_INFO
    {
        public uint dwSize;
        public ulong Address;
        public uint ulClassofDevice;
        public int fConnected;
        public int fRemembered;
        public int fAuthenticated;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] stLastSeen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] stLastUsed;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)] public string szName;
    }

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern IntPtr BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS search, ref BLUETOOTH_DEVICE_INFO info);

    [DllImport("bthprops.cpl", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BluetoothFindNextDevice(IntPtr find, ref BLUETOOTH_DEVICE_INFO info);

    [DllImport("bthprops.cpl")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BluetoothFindDeviceClose(IntPtr find);

    [DllImport("bthprops.cpl")]
    private static extern uint BluetoothSetServiceState(IntPtr radio, ref BLUETOOTH_DEVICE_INFO info, ref Guid service, uint flags);

    public static bool TryEnableHandsFree(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName)) return false;
        try
        {
            var search = new BLUETOOTH_DEVICE_SEARCH_PARAMS
            {
                dwSize = (uint)Marshal.SizeOf<BLUETOOTH_DEVICE_SEARCH_PARAMS>(),
                fReturnAuthenticated = 1,
                fReturnRemembered = 1,
                fReturnConnected = 1
            };
            var info = new BLUETOOTH_DEVICE_INFO { dwSize = (uint)Marshal.SizeOf<BLUETOOTH_DEVICE_INFO>() };
            var find = BluetoothFindFirstDevice(ref search, ref info);
            if (find == IntPtr.Zero) return false;
            try
            {
                do
                {
                    if (string.Equals(info.szName, deviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        var service = HandsfreeServiceClass;
                        return BluetoothSetServiceState(IntPtr.Zero, ref info, ref service, BLUETOOTH_SERVICE_ENABLE) == 0;
                    }
                    info.dwSize = (uint)Marshal.SizeOf<BLUETOOTH_DEVICE_INFO>();
                } while (BluetoothFindNextDevice(find, ref info));
            }
            finally { BluetoothFindDeviceClose(find); }
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warn("Bluetooth: enabling Hands-Free failed: " + ex.Message);
            return false;
        }
    }
}
