using GaldaDex.Services;
using Xunit;

namespace GaldaDex.Tests;

public class PlayTests
{
    [Theory]
    [InlineData("""{"productid":" abc123 "}""", "abc123")]
    [InlineData("""{"sandboxid":"s","ProductId":"Xy9"}""", "Xy9")]
    [InlineData("""{"productid":42}""", "")]
    [InlineData("""{"deploymentid":"d"}""", "")]
    public void ReadProductIdTakesTheTrimmedStringOfAnyLetterCase(string json, string expected)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, json);
            Assert.Equal(expected, EasyAntiCheatService.ReadProductId(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData(@"\SystemRoot\System32\drivers\asupio.sys", true)]
    [InlineData(@"C:\Program Files\Vendor\AsUpIO.sys", true)]
    [InlineData(@"\SystemRoot\System32\drivers\asupio64.sys", false)]
    [InlineData(@"\SystemRoot\System32\drivers\disk.sys", false)]
    [InlineData("   ", false)]
    public void OnlyImagePathsNamingTheBlockedDriverMatch(string imagePath, bool expected)
    {
        Assert.Equal(expected, BlockedDriverService.IsAsUpIoImagePath(imagePath));
    }
}
