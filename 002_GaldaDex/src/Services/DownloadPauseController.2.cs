namespace GaldaDex.Services;

public sealed class DownloadPauseController
{
    private readonly object _sync = new();
    private TaskCompletionSource<bool>? _resumeSignal;

    public bool IsPaused
    {
        get { lock (_sync) return _resumeSignal is not null; }
    }

    public void Pause()
    {
        lock (_sync)
        {
            // Repeated pauses keep the same signal, so earlier waiters are released by one Resume.
            _resumeSignal ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        TaskCompletionSource<bool>? signal;
        lock (_sync)
        {
            signal = _resumeSignal;
            // The signal is swapped out under the lock and completed outside it; continuations run
            // asynchronously so they do not run inside Resume.
            _resumeSignal = null;
        }
        signal?.TrySetResult(true);
    }

    public async Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        Task task;
        lock (_sync)
        {
            task = _resumeSignal?.Task ?? Task.CompletedTask;
        }

        // When not paused, returns without awaiting; when paused, cancellation ends the wait with
        // an exception.
        if (!ReferenceEquals(task, Task.CompletedTask))
        {
            await task.WaitAsync(cancellationToken);
        }
    }
}
