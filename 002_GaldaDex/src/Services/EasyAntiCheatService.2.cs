using System.IO;
using System.Text.Json;

namespace GaldaDex.Services;

public sealed class EasyAntiCheatInstallException : InvalidOperationException
{
    public EasyAntiCheatInstallException(string message) : base(message) { }
    public EasyAntiCheatInstallException(string message, Exception innerException)
        : base(message, innerException) { }
}

public sealed class EasyAntiCheatService
{
    private const string ServiceRegistryPath = @"SYSTEM\CurrentControlSet\Services\EasyAntiCheat_EOS";

    private readonly string _gameRoot;
    private readonly string _setupRelativePath;
    private readonly bool _forceSetupBeforeLaunch;

    public EasyAntiCheatService(
        string gameRoot,
        string setupRelativePath = "EasyAntiCheat/EasyAntiCheat_EOS_Setup.exe",
        bool forceSetupBeforeLaunch = false)
    {
        _gameRoot = gameRoot;
        _setupRelativePath = setupRelativePath;
        _forceSetupBeforeLaunch = forceSetupBeforeLaunch;
    }

    /// <summary>
    /// Looks up "productid" in any letter case at the top level only; a non-object root, a
    /// non-string value or a missing key all give an empty string.
    /// </summary>
    internal static string ReadProductId(string settingsPath)
    {
        // Invalid JSON or a missing file throws from here; neither is caught.
        using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return "";
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Name.Equals("productid", StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()?.Trim() ?? ""
                    : "";
            }
        }

        return "";
    }
}
