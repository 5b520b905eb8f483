/*
 * Lets a second launcher copy bring the first one to the front: the first copy waits on a named
 * event, the second signals it and grants it the right to take the foreground.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace GaldaDex.Services;

public sealed class SingleInstanceActivation : IDisposable
{
    private const int AnyProcess = -1;
    private readonly EventWaitHandle _event;
    private readonly RegisteredWaitHandle _registration;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Calls onActivate on a thread-pool thread each time the named event is signalled.
    /// </summary>
    public SingleInstanceActivation(Action onActivate, string name)
    {
        _event = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        _registration = ThreadPool.RegisterWaitForSingleObject(
            _event,
            (_, _) => onActivate(),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    /// <summary>
    /// Does nothing when no running copy has created the event.
    /// </summary>
    public static void Signal(string name)
    {
        if (EventWaitHandle.TryOpenExisting(name, out var existing))
        {
            using (existing)
            {
                existing.Set();
            }
        }
    }

    public static void AllowExistingWindowToActivate()
    {
        AllowSetForegroundWindow(AnyProcess);
    }

    public static void Restore(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        // Toggling Topmost raises the window above others even when Activate alone is refused.
        window.Topmost = true;
        window.Topmost = false;
        window.Activate();
    }

    public void Dispose()
    {
        _registration.Unregister(null);
        _event.Dispose();
    }
}
