using System.Text.Json;
using GaldaDex.Models;
using GaldaDex.Services;

namespace GaldaDex.Tests;

public class LauncherConfigurationTests
{
    [Fact]
    public void BothEmbeddedLanguagesLoadWithTheSameKeys()
    {
        var assembly = typeof(LocalizationService).Assembly;
        Dictionary<string, string> Read(string code)
        {
            using var stream = assembly.GetManifestResourceStream("GaldaDex.Localization." + code + ".json")!;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }

        var russian = Read("ru");
        var english = Read("en");
        Assert.Equal(russian.Keys.Order(), english.Keys.Order());

        var localization = new LocalizationService();
        localization.Load("ru");
        Assert.Equal(russian["Later"], localization["Later"]);
        localization.Load("en");
        Assert.Equal("en", localization.CurrentLanguageCode);
        Assert.Equal(english["Later"], localization["Later"]);
        Assert.NotEqual(russian["Later"], english["Later"]);
    }

    [Fact]
    public void SettingsBesideTheExecutableOverrideTheEmbeddedOnes()
    {
        Assert.StartsWith("http://127.0.0.1:", LauncherSettings.Load().ManifestUrl);

        var directory = Path.Combine(AppContext.BaseDirectory, "Config");
        var path = Path.Combine(directory, "launcher.settings.json");
        Directory.CreateDirectory(directory);
        File.WriteAllText(path, """{ "manifestUrl": "http://127.0.0.1:1/manifest", "RequestTimeoutSeconds": 5 }""");
        try
        {
            var settings = LauncherSettings.Load();
            Assert.Equal("http://127.0.0.1:1/manifest", settings.ManifestUrl);
            Assert.Equal(5, settings.RequestTimeoutSeconds);
            Assert.Equal("LCLansavo.exe", settings.GameExecutable);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
