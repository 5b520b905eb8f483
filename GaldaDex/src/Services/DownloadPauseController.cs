/*
 * Lets download loops pause at checkpoints. A non-null completion source means paused: Pause
 * creates it once, and Resume clears it and completes it outside the lock. Continuations run
 * asynchronously, so waiters do not resume on the thread that called Resume. Cancellation ends a
 * wait by throwing.
 */
namespace GaldaDex.Services;

public sealed class DownloadPauseController
{
    private readonly object _sync = new();
    private TaskCompletionSource<bool>? _resumeSignal;

    public bool IsPaused
    {
        get
        {
            lock (_sync)
            {
                return _resumeSignal is not null;
            }
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            // Repeated pauses keep the same signal, so earlier waiters are released by one Resume.
            _resumeSignal ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        TaskCompletionSource<bool>? signal;
        lock (_sync)
        {
            // The signal is swapped out under the lock and completed outside it; continuations run
            // asynchronously so they do not run inside Resume.
            signal = _resumeSignal;
            _resumeSignal = null;
        }

        signal?.TrySetResult(true);
    }

    public async Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        Task? waitTask;
        lock (_sync)
        {
            waitTask = _resumeSignal?.Task;
        }

        // When not paused, returns without awaiting; when paused, cancellation ends the wait with
        // an exception.
        if (waitTask is not null)
        {
            await waitTask.WaitAsync(cancellationToken);
        }
    }
}
