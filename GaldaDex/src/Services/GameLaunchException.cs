/*
 * Wraps a failed start of the game executable with a fixed message and the executable's path.
 * NativeErrorCode is set only when the cause is a Win32Exception.
 */
namespace GaldaDex.Services;

public sealed class GameLaunchException(string executablePath, Exception innerException) : InvalidOperationException(
    "The protected game executable could not be started.", innerException)
{
    public string ExecutablePath { get; } = executablePath;
    public int? NativeErrorCode { get; } = (innerException as System.ComponentModel.Win32Exception)?.NativeErrorCode;
}
