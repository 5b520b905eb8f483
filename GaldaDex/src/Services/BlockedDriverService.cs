/*
 * Stops every Windows service that FindAsUpIoServices reports for the blocked driver file, so the
 * client is not launched while that driver runs. Each service goes through the service control
 * manager: open the manager, open the service with query and stop rights, and read its state. A
 * stop control is sent unless the service is already stopping, then the state is polled until it
 * reports stopped. Failures from all services are collected and reported together in one
 * BlockedDriverException, after every service has been tried.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GaldaDex.Services;

public static partial class BlockedDriverService
{
    private const string BlockedDriverFileName = "AsUpIO.sys";
    /// <summary>
    /// These values mirror the Win32 service access rights, stop control code and service state
    /// codes that the P/Invoke calls below expect.
    /// </summary>
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStop = 0x0020;
    private const uint ServiceControlStop = 0x00000001;
    private const uint ServiceStopped = 0x00000001;
    private const uint ServiceStopPending = 0x00000003;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(SafeServiceHandle manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        SafeServiceHandle service,
        int infoLevel,
        IntPtr buffer,
        int bufferSize,
        out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(SafeServiceHandle service, uint control, out ServiceStatus serviceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr serviceHandle);

    /// <summary>
    /// Returns without doing anything when no matching service exists. A service counts as failed
    /// when it does not stop within the wait or when a service call raises Win32Exception. Other
    /// exception types are not caught and end the loop.
    /// Does nothing when no matching service exists; otherwise throws BlockedDriverException
    /// listing every service that is not stopped afterwards.
    /// </summary>
    public static void StopAsUpIoBeforeLaunch()
    {
        var serviceNames = FindAsUpIoServices();
        if (serviceNames.Count == 0) {
            return;
        }

        // Failures are collected rather than thrown at once so that every matching service gets a
        // stop attempt before one exception names them all.
        var failedServices = new List<string>();
        foreach (var serviceName in serviceNames) {
            try {
                if (!StopService(serviceName)) {
                    failedServices.Add(serviceName);
                }
            }
            catch (Win32Exception) {
                failedServices.Add(serviceName);
            }
        }

        if (failedServices.Count > 0) {
            throw new BlockedDriverException(BlockedDriverFileName, failedServices);
        }
    }

    /// <summary>
    /// Matches the file name anywhere in the image path, ignoring case, so
    /// \SystemRoot\System32\drivers\asupio.sys matches. Null, empty or blank paths never match.
    /// A case-insensitive substring match, so any path containing the file name counts, wherever it
    /// sits; blank paths never match.
    /// </summary>
    internal static bool IsAsUpIoImagePath(string imagePath)
    {
        return !string.IsNullOrWhiteSpace(imagePath) &&
               imagePath.Contains(BlockedDriverFileName, StringComparison.OrdinalIgnoreCase);
    }

    private static List<string> FindAsUpIoServices()
    {
        var serviceNames = new List<string>();
        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (services == null) {
            return serviceNames;
        }

        foreach (var serviceName in services.GetSubKeyNames()) {
            using var service = services.OpenSubKey(serviceName);
            if (service?.GetValue("ImagePath") is string imagePath && IsAsUpIoImagePath(imagePath)) {
                serviceNames.Add(serviceName);
            }
        }

        return serviceNames;
    }

    private static bool StopService(string serviceName)
    {
        // Each call opens its own manager handle with connect rights only; both handles are
        // released on return, including when an exception is thrown.
        using var manager = new SafeServiceHandle(OpenSCManager(null, null, ScManagerConnect));
        if (manager.IsInvalid) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        using var service = new SafeServiceHandle(OpenService(manager, serviceName, ServiceQueryStatus | ServiceStop));
        if (service.IsInvalid) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        var state = QueryState(service);
        if (state == ServiceStopped) {
            return true;
        }

        // A service already in the stop-pending state is not sent a second stop control; the code
        // only waits for it.
        // A service already in stop-pending is not sent a second stop control; it is only polled
        // below.
        var controlInProgress = state == ServiceStopPending;
        if (!controlInProgress && !ControlService(service, ServiceControlStop, out _)) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Polls every 250 ms for up to 15 seconds, about 60 checks. The do-while makes at least
        // one check after the first sleep. Returns false on timeout, and the caller counts that as
        // a failure.
        // Polls every 250 ms for up to 15 seconds, about 60 checks, then reports the service as
        // still running instead of throwing.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        do {
            Thread.Sleep(250);
            if (QueryState(service) == ServiceStopped) {
                return true;
            }
        } while (DateTime.UtcNow < deadline);

        return false;
    }

    private static uint QueryState(SafeServiceHandle service)
    {
        // Information level 0 asks for the process status layout, so the buffer is sized for
        // ServiceStatusProcess: nine 32-bit fields, or 36 bytes. The buffer is freed even when the
        // query throws.
        // The buffer is sized for the extended status struct, which matches info level 0 passed
        // below.
        var size = Marshal.SizeOf<ServiceStatusProcess>();
        var buffer = Marshal.AllocHGlobal(size);
        try {
            if (!QueryServiceStatusEx(service, 0, buffer, size, out _)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return Marshal.PtrToStructure<ServiceStatusProcess>(buffer).CurrentState;
        }
        finally {
            // Freed in finally so a failed query does not leak the unmanaged buffer.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Zero is the only invalid value; the handle is closed exactly once when disposed.
    /// </summary>
    private sealed class SafeServiceHandle : SafeHandle
    {
        /// <summary>
        /// The handle is owned, so disposing it calls CloseServiceHandle. A zero handle, which the
        /// Open calls return on failure, reports as invalid.
        /// </summary>
        public SafeServiceHandle(IntPtr serviceHandle) : base(IntPtr.Zero, true)
        {
            SetHandle(serviceHandle);
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            return CloseServiceHandle(handle);
        }
    }

    /// <summary>
    /// Matches the status layout that ControlService writes out; StopService discards it.
    /// </summary>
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
