namespace LauncherServer;

public static class LauncherUpdateEndpoint
{
    public static void MapLauncherUpdate(this WebApplication app, string dataDirectory)
    {
    }
}
