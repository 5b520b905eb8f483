using QuaneFen;

namespace GaldaDex.Tests;

public class SetupTests
{
    [Theory]
    [InlineData("ru", "ru", "УСТАНОВИТЬ")]
    [InlineData(" EN ", "en", "INSTALL")]
    [InlineData("de", "en", "INSTALL")]
    public void LoadPicksRussianOnlyForRussianAndEnglishOtherwise(string code, string expectedCode, string installText)
    {
        var localization = new InstallerLocalization();
        localization.Load(code);
        Assert.Equal(expectedCode, localization.LanguageCode);
        Assert.Equal(installText, localization["Install"]);
    }

    [Fact]
    public void BlankCodeFollowsTheUiCulture()
    {
        var previous = System.Globalization.CultureInfo.CurrentUICulture;
        try
        {
            System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
            var localization = new InstallerLocalization();
            localization.Load(" ");
            Assert.Equal("ru", localization.LanguageCode);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentUICulture = previous;
        }
    }

    [Theory]
    [InlineData("", "en", "Choose an installation folder.")]
    [InlineData("/", "en", "The launcher cannot be installed in a drive root.")]
    public void InstallRefusesABlankFolderAndADriveRoot(string folder, string language, string message)
    {
        var error = Assert.Throws<InvalidDataException>(() => InstallerService.Install(folder, false, language, null));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void TheSetupProgramCarriesTheLauncher()
    {
        using var payload = typeof(InstallerService).Assembly.GetManifestResourceStream("QuaneFen.Payload.GaldaDex.exe");
        Assert.NotNull(payload);
        var header = new byte[2];
        payload.ReadExactly(header);
        Assert.Equal("MZ", System.Text.Encoding.ASCII.GetString(header));
    }
}
