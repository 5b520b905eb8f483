/*
 * An invalid-operation exception that exposes a read-only MaximumInstances count.
 */
namespace GaldaDex.Services;

public sealed class GameInstanceLimitException : InvalidOperationException
{
    public GameInstanceLimitException(int maximumInstances)
        : base($"At most {maximumInstances} game clients can run at once.")
    {
        MaximumInstances = maximumInstances;
    }

    public int MaximumInstances { get; }
}
