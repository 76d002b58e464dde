using System.Text;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;
using BraviVan.Launcher.Infrastructure;

namespace BraviVan.Launcher.Tests;

public sealed class DistributionTests : IDisposable
{
    private static readonly Dictionary<string, string> Release1 = new()
    {
        ["bin/game.exe"] = "game v1",
        ["data/a.bin"] = "data v1"
    };

    private readonly TempDirectory _temp = new();
    private readonly ReleaseChannel _channel = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task SynchronizeInstallsTheClientThenReusesIt()
    {
        _channel.Publish("r1", Release1);

        var first = await Synchronize();
        var second = await Synchronize();

        Assert.Equal(("r1", 2, 0), (first.ReleaseId, first.DownloadedFiles, first.ReusedFiles));
        Assert.Equal("game v1", ClientFile("bin", "game.exe"));
        Assert.Contains("r1", File.ReadAllText(_temp.Combine("State", "installed-release.json")));
        Assert.Null(first.LauncherUpdate);
        Assert.Equal((0, 2), (second.DownloadedFiles, second.ReusedFiles));
    }

    [Fact]
    public async Task ArtifactWithAnotherHashLeavesThePreviousClient()
    {
        _channel.Publish("r1", Release1);
        await Synchronize();
        var release2 = _channel.Publish("r2", new() { ["bin/game.exe"] = "game v2", ["data/a.bin"] = "data v2" });
        // Replacing one served artifact body makes its content disagree with the hash in the
        // signed r2 manifest.
        _channel.Handler.Set(release2.Files[1].ArtifactUrl!.AbsoluteUri, "data vX");

        // The bad artifact must fail the whole synchronization, not just skip that one file.
        await Assert.ThrowsAsync<DistributionException>(Synchronize);

        // Both files stay at v1, including the one whose r2 artifact was fine, so the release is
        // applied entirely or not at all.
        Assert.Equal(("game v1", "data v1"), (ClientFile("bin", "game.exe"), ClientFile("data", "a.bin")));
        Assert.Contains("r1", File.ReadAllText(_temp.Combine("State", "installed-release.json")));
    }

    [Fact]
    public async Task UnreachableChannelUsesTheCachedManifest()
    {
        _channel.Publish("r1", Release1);
        _channel.Handler.Failure = new HttpRequestException("sin red");
        // With no cached manifest yet, an unreachable channel leaves nothing to fall back on.
        await Assert.ThrowsAsync<DistributionException>(Synchronize);

        _channel.Handler.Failure = null;
        await Synchronize();
        _channel.Handler.Failure = new HttpRequestException("sin red");
        // The handler still fails here, so r1 can only come from the manifest cached by the
        // previous successful run.
        var offline = await Synchronize();

        Assert.Equal(("r1", 2), (offline.ReleaseId, offline.ReusedFiles));
        // A save of r2 that stopped between moving the manifest and moving its signature.
        var (manifest, signature) = _channel.Sign(_channel.Publish("r2", Release1));
        File.WriteAllBytes(_temp.Combine("State", "last-authentic-manifest.json"), manifest);
        File.WriteAllBytes(_temp.Combine("State", "last-authentic-manifest.signature.json.tmp"), signature);
        // The handler is still failing, so r2 must come from the cache, with the pair completed
        // from the .tmp signature.
        Assert.Equal("r2", (await Synchronize()).ReleaseId);
    }

    [Fact]
    public async Task TamperedManifestIsRefusedEvenWithACache()
    {
        _channel.Publish("r1", Release1);
        await Synchronize();
        // The body changes after signing, so its signature no longer matches.
        var served = _channel.Handler.Routes[ReleaseChannel.ManifestUrl];
        _channel.Handler.Routes[ReleaseChannel.ManifestUrl] =
            (Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(served.Body).Replace("r1", "r9")), served.ContentType);

        // A cached r1 exists, but a manifest that fails authentication is refused instead of
        // quietly falling back to the cache.
        await Assert.ThrowsAsync<DistributionException>(Synchronize);
    }

    [Fact]
    public async Task LauncherFilesArePreparedInAVerifiedStagedTree()
    {
        // The third argument lists launcher files, which are staged rather than written into the
        // client.
        _channel.Publish("r1", Release1, new() { ["BraviVan.Launcher.Wpf.exe"] = "launcher v2" });

        var plan = (await Synchronize()).LauncherUpdate;

        Assert.NotNull(plan);
        Assert.Equal(_temp.Path, plan.InstallationRoot);
        Assert.Equal("launcher v2", File.ReadAllText(Path.Combine(plan.StagedDirectory, "BraviVan.Launcher.Wpf.exe")));
        // Download folders are cleared once the staged tree is verified.
        Assert.Empty(Directory.GetDirectories(_temp.Combine("Staging"), "downloads", SearchOption.AllDirectories));
        Directory.CreateDirectory(_temp.Combine("Launcher"));
        Directory.Move(plan.StagedDirectory, _temp.Combine("Launcher", "current"));
        // Once the staged tree is in Launcher/current, the launcher files match and no update is
        // planned.
        Assert.Null((await Synchronize()).LauncherUpdate);
    }

    [Fact]
    public async Task RollbackRestoresTheKeptRelease()
    {
        // The '#' in the name checks that such file names survive download and rollback.
        var release1 = _channel.Publish("r1", new(Release1) { ["data/b#1.bin"] = "b v1" });
        await Synchronize();
        // r2 changes two files, keeps one and adds one, so rollback must restore, keep and delete.
        _channel.Publish("r2", new() { ["bin/game.exe"] = "game v2", ["data/a.bin"] = "data v1", ["data/b#1.bin"] = "b v2", ["data/new.bin"] = "new" }, rollbackReleaseId: "r1");
        await Synchronize();
        var game = new GameProbe();
        // The engine is built directly so a game probe can be supplied.
        var engine = new TransactionalUpdateEngine(new InstallationLayout(_temp.Path),
            new HttpArtifactDownloader(new HttpClient(_channel.Handler)), new SystemDiskSpaceProbe(),
            new LocalFileLauncherLog(_temp.Combine("Logs")), gameProbe: game);

        var result = await engine.RollbackAsync(_channel.Authenticate(release1));

        Assert.True(result.RolledBack);
        Assert.Equal(("game v1", "data v1", "b v1"), (ClientFile("bin", "game.exe"), ClientFile("data", "a.bin"), ClientFile("data", "b#1.bin")));
        // A file that exists only in r2 is removed, not left behind.
        Assert.False(File.Exists(_temp.Combine("Client", "current", "data", "new.bin")));

        // With the client already at r1, a running game still keeps the rollback from deleting.
        File.WriteAllText(_temp.Combine("Client", "current", "data", "new.bin"), "new");
        game.Running = true;
        await Assert.ThrowsAsync<DistributionException>(() => engine.RollbackAsync(_channel.Authenticate(release1)));
        Assert.True(File.Exists(_temp.Combine("Client", "current", "data", "new.bin")));
    }

    [Theory]
    [InlineData("channel")]
    [InlineData("collision")]
    [InlineData("http")]
    [InlineData("executable")]
    [InlineData("path")]
    public void AuthenticatorRefusesAnInvalidManifest(string fault)
    {
        var manifest = _channel.Publish("r1", Release1);
        var executable = manifest.Files[0];
        var rest = manifest.Files.Skip(1);
        // Each case breaks exactly one rule. The collision differs only by letter case, so paths
        // are compared without case.
        manifest = fault switch
        {
            "channel" => manifest with { Channel = "staging" },
            "collision" => manifest with { Files = [.. manifest.Files, executable with { Path = "BIN/Game.exe" }] },
            "http" => manifest with { Files = [executable with { ArtifactUrl = new Uri("http://cdn.test/x") }, .. rest] },
            "executable" => manifest with { Files = [executable with { Target = ReleaseTarget.Launcher }, .. rest] },
            _ => manifest with { Files = [.. manifest.Files, executable with { Path = "data/../../x" }] }
        };

        Assert.Throws<DistributionException>(() => _channel.Authenticate(manifest));
    }

    /// <summary>
    /// Empty, rooted, UNC, drive-rooted, drive-relative, dot-segment and NUL-containing paths are
    /// all refused.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData(@"\\server\share\a")]
    [InlineData(@"C:\a")]
    [InlineData("C:a")]
    [InlineData("a/../b")]
    [InlineData(@"a\.\b")]
    [InlineData("a\0b")]
    public void SafePathRefusesWhatLeavesTheRoot(string path)
    {
        Assert.Throws<DistributionException>(() => SafePath.ResolveUnderRoot(_temp.Path, path));
    }

    [Fact]
    public void SafePathTakesBothSeparators()
    {
        // A backslash is accepted as a separator even where the platform uses '/'.
        Assert.Equal(_temp.Combine("a", "b.txt"), SafePath.ResolveUnderRoot(_temp.Path, @"a\b.txt"));
    }

    private Task<DistributionResult> Synchronize() => _channel.Service(_temp.Path).SynchronizeAsync();

    private string ClientFile(params string[] parts) => File.ReadAllText(_temp.Combine(["Client", "current", .. parts]));

    private sealed class GameProbe : IGameProcessProbe
    {
        public bool Running { get; set; }

        /// <summary>
        /// Reports the same state for any client root.
        /// </summary>
        public bool IsAnyRunningUnder(string clientRoot) => Running;
    }
}
