using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GaldaDex.Services;

public sealed class BlockedDriverException : InvalidOperationException
{
    public string DriverName { get; }
    public IReadOnlyCollection<string> Services { get; }
}

public static partial class BlockedDriverService
{
    private const string BlockedDriverFileName = "AsUpIO.sys";
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStop = 0x0020;
    private const uint ServiceControlStop = 0x00000001;
    private const uint ServiceStopped = 0x00000001;
    private const uint ServiceStopPending = 0x00000003;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(
        string? machineName,
        string? databaseName,
        uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(
        SafeServiceHandle manager,
        string serviceName,
        uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        SafeServiceHandle service,
        int infoLevel,
        IntPtr buffer,
        int bufferSize,
        out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(
        SafeServiceHandle service,
        uint control,
        out ServiceStatus serviceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr serviceHandle);

    /// <summary>
    /// Does nothing when no matching service exists; otherwise throws BlockedDriverException
    /// listing every service that is not stopped afterwards.
    /// </summary>
    public static void StopAsUpIoBeforeLaunch()
    {
        var serviceNames = FindAsUpIoServices();
        if (serviceNames.Count == 0)
        {
            return;
        }

        // Failures are collected rather than thrown at once so that every matching service gets a
        // stop attempt before one exception names them all.
        var stillRunning = new List<string>();
        foreach (var serviceName in serviceNames)
        {
            try
            {
                if (!StopService(serviceName))
                {
                    stillRunning.Add(serviceName);
                }
            }
            catch (Win32Exception)
            {
                stillRunning.Add(serviceName);
            }
        }

        if (stillRunning.Count > 0)
        {
            throw new BlockedDriverException(BlockedDriverFileName, stillRunning);
        }
    }

    /// <summary>
    /// A case-insensitive substring match, so any path containing the file name counts, wherever it
    /// sits; blank paths never match.
    /// </summary>
    internal static bool IsAsUpIoImagePath(string imagePath)
    {
        return !string.IsNullOrWhiteSpace(imagePath) &&
               imagePath.Contains(BlockedDriverFileName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool StopService(string serviceName)
    {
        // Each call opens its own manager handle with connect rights only; both handles are
        // released on return, including when an exception is thrown.
        using var manager = new SafeServiceHandle(OpenSCManager(null, null, ScManagerConnect));
        if (manager.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        using var service = new SafeServiceHandle(OpenService(
            manager,
            serviceName,
            ServiceQueryStatus | ServiceStop));
        if (service.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        var state = QueryState(service);
        if (state == ServiceStopped)
        {
            return true;
        }
        // A service already in stop-pending is not sent a second stop control; it is only polled
        // below.
        if (state != ServiceStopPending && !ControlService(service, ServiceControlStop, out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Polls every 250 ms for up to 15 seconds, about 60 checks, then reports the service as
        // still running instead of throwing.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        do
        {
            Thread.Sleep(250);
            state = QueryState(service);
            if (state == ServiceStopped)
            {
                return true;
            }
        } while (DateTime.UtcNow < deadline);

        return false;
    }

    private static uint QueryState(SafeServiceHandle service)
    {
        // The buffer is sized for the extended status struct, which matches info level 0 passed
        // below.
        var size = Marshal.SizeOf<ServiceStatusProcess>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!QueryServiceStatusEx(
                service,
                0,
                buffer,
                size,
                out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return Marshal.PtrToStructure<ServiceStatusProcess>(buffer).CurrentState;
        }
        finally
        {
            // Freed in finally so a failed query does not leak the unmanaged buffer.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Zero is the only invalid value; the handle is closed exactly once when disposed.
    /// </summary>
    private sealed class SafeServiceHandle : SafeHandle
    {
        public override bool IsInvalid => handle == IntPtr.Zero;

        public SafeServiceHandle(IntPtr serviceHandle) : base(IntPtr.Zero, true)
        {
            SetHandle(serviceHandle);
        }

        protected override bool ReleaseHandle()
        {
            return CloseServiceHandle(handle);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }
}
