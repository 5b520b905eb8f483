/*
 * Lists the display adapters Windows reports, each with the driver page of its maker.
 */
using System.Runtime.InteropServices;

namespace GaldaDex.Services;

public sealed record GraphicsDriverInfo(string Name, string Url)
{
    private const int MirroringDriver = 0x00000008;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint deviceIndex, ref DisplayDevice displayDevice, uint flags);

    /// <summary>
    /// One entry per adapter name; an adapter with several outputs is listed once. Gives an empty
    /// list when the adapters cannot be read.
    /// </summary>
    public static IReadOnlyList<GraphicsDriverInfo> Detect()
    {
        var adapters = new List<GraphicsDriverInfo>();
        try
        {
            var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            for (uint index = 0; EnumDisplayDevices(null, index, ref device, 0); index++)
            {
                var name = device.DeviceString.Trim();
                if ((device.StateFlags & MirroringDriver) == 0 && name.Length > 0 &&
                    !adapters.Exists(adapter => adapter.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    adapters.Add(new GraphicsDriverInfo(name, DriverPageFor(name)));
                }

                device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            }
        }
        catch (Exception)
        {
            return [];
        }

        return adapters;
    }

    /// <summary>
    /// The maker's driver page for NVIDIA, AMD (Radeon) and Intel adapters; an empty string for any
    /// other adapter.
    /// </summary>
    internal static string DriverPageFor(string adapterName)
    {
        if (adapterName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
            adapterName.Contains("GeForce", StringComparison.OrdinalIgnoreCase))
        {
            return "https://www.nvidia.com/en-us/drivers/";
        }

        if (adapterName.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
            adapterName.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
        {
            return "https://www.amd.com/en/support/download/drivers.html";
        }

        return adapterName.Contains("Intel", StringComparison.OrdinalIgnoreCase)
            ? "https://www.intel.com/content/www/us/en/support/detect.html"
            : "";
    }
}
