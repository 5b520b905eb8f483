/*
 * An exception that pairs its message with the HTTP status code the failure came with.
 */
namespace GaldaDex.Services;

public sealed class LauncherApiException : Exception
{
    public System.Net.HttpStatusCode StatusCode { get; }

    public LauncherApiException(string message, System.Net.HttpStatusCode statusCode) : base(message)
    {
        StatusCode = statusCode;
    }
}
