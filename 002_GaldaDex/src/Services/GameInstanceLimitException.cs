/*
 * An invalid-operation exception that exposes a read-only MaximumInstances count.
 */
namespace GaldaDex.Services;

public sealed class GameInstanceLimitException : InvalidOperationException
{
    public int MaximumInstances { get; }
}
