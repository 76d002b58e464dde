using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Tests;

public class DomainTests
{
    /// <summary>
    /// Each row blanks one required value. A whitespace-only release counts as blank, and a zero
    /// timeout is refused.
    /// </summary>
    [Theory]
    [InlineData("", "r1", "game.exe", "mutex", 15)]
    [InlineData("alpha", " ", "game.exe", "mutex", 15)]
    [InlineData("alpha", "r1", "", "mutex", 15)]
    [InlineData("alpha", "r1", "game.exe", "", 15)]
    [InlineData("alpha", "r1", "game.exe", "mutex", 0)]
    public void ValidateRefusesEachBlankRequiredValue(
        string channel, string release, string client, string mutex, int timeoutSeconds)
    {
        // The trailing empty strings and nulls are optional values left unset.
        var configuration = new LauncherConfiguration(channel, release, client, mutex,
            TimeSpan.FromSeconds(timeoutSeconds), "", "", "", null, null);

        Assert.Throws<LauncherConfigurationException>(configuration.Validate);
    }

    [Theory]
    [InlineData(".")]
    [InlineData("..")]
    [InlineData("a/b")]
    public void InstallationLayoutRefusesIdentifiersThatLeaveTheirFolder(string id)
    {
        // Each id is used as a single folder name, so "." and ".." and separators are refused.
        var layout = new InstallationLayout(Path.GetTempPath());

        Assert.Throws<DistributionException>(() => layout.RollbackRelease(id));
        Assert.Throws<DistributionException>(() => layout.OperationStaging(id));
    }
}
