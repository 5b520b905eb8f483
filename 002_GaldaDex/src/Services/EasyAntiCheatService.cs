/*
 * Holds the game root and the setup path for the anti-cheat installer, and reads the product id
 * from an anti-cheat settings JSON file. Install failures are reported with
 * EasyAntiCheatInstallException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace GaldaDex.Services;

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
    /// The first top-level property named productid, in any letter case, decides the result. A
    /// string value is returned trimmed, so {"ProductId":" x1 "} gives "x1". Any other value kind,
    /// a missing property or a non-object root gives an empty string. An unreadable file or
    /// malformed JSON throws.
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

public sealed class EasyAntiCheatInstallException : InvalidOperationException
{
    public EasyAntiCheatInstallException(string message) : base(message)
    {
    }

    public EasyAntiCheatInstallException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
