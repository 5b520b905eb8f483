using GaldaDex.Services;
using Xunit;

namespace GaldaDex.Tests;

public class GamePrerequisitesTests
{
    [Fact]
    public void ProblemsNameEachMissingPartAndHealthyFollowsThem()
    {
        var healthy = new GamePrerequisites.State(new Version(14, 38, 33135), new Version(14, 38, 33135), true);
        Assert.True(healthy.Healthy);
        Assert.Empty(healthy.Problems);

        var missing = new GamePrerequisites.State(null, new Version(14, 38, 33135), false);
        Assert.False(missing.Healthy);
        Assert.Equal(new[] { "Microsoft Visual C++ v14 x64", "DirectX" }, missing.Problems);

        Assert.Equal(new[] { "Microsoft Visual C++ v14 x86" }, new GamePrerequisites.State(new Version(14, 0), null, true).Problems);
    }

    [Theory]
    [InlineData("NVIDIA GeForce RTX 3060", "https://www.nvidia.com/en-us/drivers/")]
    [InlineData("AMD Radeon RX 6600", "https://www.amd.com/en/support/download/drivers.html")]
    [InlineData("Radeon (TM) RX 480 Graphics", "https://www.amd.com/en/support/download/drivers.html")]
    [InlineData("Intel(R) UHD Graphics 630", "https://www.intel.com/content/www/us/en/support/detect.html")]
    [InlineData("Microsoft Basic Display Adapter", "")]
    public void EachAdapterGetsItsMakersDriverPage(string adapterName, string expected)
    {
        Assert.Equal(expected, GraphicsDriverInfo.DriverPageFor(adapterName));
    }
}
