using GaldaDex.Services;

namespace GaldaDex.Tests;

public class ClientContentPolicyTests
{
    [Fact]
    public void RemovingExcludedFilesKeepsThePreservedLocalSettings()
    {
        var root = Path.Combine(Path.GetTempPath(), "galdadex-content-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "MassBlessing.ini"), "local");
        File.WriteAllText(Path.Combine(root, "ip.dta"), "leftover");

        ClientContentPolicy.RemoveExcludedFiles(root);

        Assert.Equal(["MassBlessing.ini"], Directory.EnumerateFiles(root).Select(Path.GetFileName));
        Directory.Delete(root, true);
    }
}
