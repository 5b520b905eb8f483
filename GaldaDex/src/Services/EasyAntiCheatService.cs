/*
 * Holds the game root and the setup path for the anti-cheat installer, and reads the product id
 * from an anti-cheat settings JSON file. Install failures are reported with
 * EasyAntiCheatInstallException.
 */
using System.ComponentModel;
using System.Diagnostics;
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
    /// Runs the setup elevated and waits for it when the service is not registered or the setup
    /// is forced. The product id comes from Settings.json beside the setup.
    /// </summary>
    public void EnsureInstalled()
    {
        if (!_forceSetupBeforeLaunch)
        {
            using var service = Registry.LocalMachine.OpenSubKey(ServiceRegistryPath);
            if (service != null)
            {
                return;
            }
        }

        int exitCode;
        try
        {
            var setupPath = PathGuard.ResolveInside(_gameRoot, _setupRelativePath);
            var productId = ReadProductId(Path.Combine(Path.GetDirectoryName(setupPath)!, "Settings.json"));
            if (productId.Length == 0)
            {
                throw new EasyAntiCheatInstallException("The anti-cheat settings name no product id.");
            }

            using var process = Process.Start(new ProcessStartInfo(setupPath, "install " + productId)
            {
                WorkingDirectory = Path.GetDirectoryName(setupPath)!,
                UseShellExecute = true,
                Verb = "runas"
            }) ?? throw new EasyAntiCheatInstallException("The anti-cheat setup did not start.");
            process.WaitForExit();
            exitCode = process.ExitCode;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                              JsonException or InvalidDataException or Win32Exception)
        {
            throw new EasyAntiCheatInstallException("The anti-cheat setup could not be run.", exception);
        }

        if (exitCode != 0)
        {
            throw new EasyAntiCheatInstallException($"The anti-cheat setup ended with exit code {exitCode}.");
        }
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
