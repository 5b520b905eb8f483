/*
 * Declares an InvalidOperationException subtype that exposes a driver name and a read-only
 * collection of service names.
 */
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using GaldaDex.Game;

namespace GaldaDex.Services;

public sealed class BlockedDriverException : InvalidOperationException
{
 public string DriverName { get; }
 public System.Collections.Generic.IReadOnlyCollection<string> Services { get; }
}
