/*
 * Declares an InvalidOperationException subtype that exposes a driver name and a read-only
 * collection of service names.
 */
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace GaldaDex.Services;

public sealed class BlockedDriverException : InvalidOperationException
{
 public BlockedDriverException(string driverName, System.Collections.Generic.IReadOnlyCollection<string> services)
  : base($"The driver {driverName} could not be stopped: {string.Join(", ", services)}.")
 {
  DriverName = driverName;
  Services = services;
 }

 public string DriverName { get; }
 public System.Collections.Generic.IReadOnlyCollection<string> Services { get; }
}
