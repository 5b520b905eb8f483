/*
 * An invalid-operation exception that keeps the rejected installation path and can wrap the
 * underlying cause.
 */
namespace GaldaDex.Services;

public sealed class LegacyGamePathException : InvalidOperationException
{
    public string GamePath { get; }

    public LegacyGamePathException(string path, Exception? innerException = null)
        : base("The legacy game client cannot use this installation path: " + path, innerException)
    {
        GamePath = path;
    }
}
