/*
 * Covers three infrastructure pieces against a temporary folder per test: the JSON settings
 * loader's path resolution, defaults and failures, the exclusivity of the file installation lock,
 * and the one-line-per-event launcher log.
 */
using System.Text.Json;
using BraviVan.Launcher.Domain;
using BraviVan.Launcher.Infrastructure;

namespace BraviVan.Launcher.Tests;

public sealed class InfrastructureTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void LoaderResolvesRelativePathsAgainstTheSettingsFolder()
    {
        var settings = _temp.Combine("launcher.settings.local.json");
        File.WriteAllText(settings, """
            {"channel":"alpha","release":"r1","clientExecutable":"client/game.exe","launcherMutex":"m",
             "distribution":{"installationRoot":"root","manifestUrl":"https://channel.test/m",
               "signatureUrl":"https://channel.test/s","publicKeys":{}}}
            """);

        var configuration = JsonLauncherConfigurationLoader.Load(settings);

        // client/game.exe is resolved against the settings file's folder, not against the
        // process's working directory.
        Assert.Equal(_temp.Combine("client", "game.exe"), configuration.ClientExecutable);
        Assert.Equal(_temp.Combine("root"), configuration.Distribution!.InstallationRoot);
        // Fields absent from the JSON fall back to a managed client build and a 15 s startup
        // timeout.
        Assert.Equal((ClientBuild.Managed, TimeSpan.FromSeconds(15)), (configuration.ClientBuild, configuration.StartupTimeout));
        // A missing file and settings without clientExecutable both surface as
        // LauncherConfigurationException.
        Assert.Throws<LauncherConfigurationException>(() => JsonLauncherConfigurationLoader.Load(_temp.Combine("none.json")));
        File.WriteAllText(settings, """{"channel":"alpha","release":"r1","launcherMutex":"m"}""");
        Assert.Throws<LauncherConfigurationException>(() => JsonLauncherConfigurationLoader.Load(settings));
    }

    [Fact]
    public async Task OperationLockIsExclusive()
    {
        var operationLock = new FileInstallationOperationLock();
        using (await operationLock.AcquireAsync(_temp.Path, default))
        {
            // While the lock is held, TryAcquireAsync returns null at once, and AcquireAsync keeps
            // waiting until its token cancels after 250 ms.
            Assert.Null(await operationLock.TryAcquireAsync(_temp.Path, default));
            using var waiting = new CancellationTokenSource(TimeSpan.FromMilliseconds(250));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => operationLock.AcquireAsync(_temp.Path, waiting.Token));
        }

        // Disposing the first handle at the end of the using block makes the lock available again.
        using var released = await operationLock.TryAcquireAsync(_temp.Path, default);
        Assert.NotNull(released);
    }

    [Fact]
    public void LogWritesOneJsonLinePerEventWithOnlyTheExceptionType()
    {
        // After three events the log folder must hold exactly one file, with one line per event.
        var log = new LocalFileLauncherLog(_temp.Path);

        log.Information("started", "uno");
        log.Error("failed", "dos", new InvalidOperationException("secreto"));
        log.Debug("detail", "tres", new Dictionary<string, string?> { ["key"] = "value" });

        var lines = File.ReadAllLines(Directory.GetFiles(_temp.Path).Single());
        Assert.Equal(3, lines.Length);
        // Only the exception's type name is recorded; its message must not appear.
        Assert.DoesNotContain("secreto", lines[1]);
        Assert.Equal("InvalidOperationException", JsonDocument.Parse(lines[1]).RootElement.GetProperty("ExceptionType").GetString());
        var debug = JsonDocument.Parse(lines[2]).RootElement;
        // Debug entries carry the lowercase level and the extra properties as a nested object.
        Assert.Equal(("debug", "value"), (debug.GetProperty("Level").GetString(), debug.GetProperty("Properties").GetProperty("key").GetString()));
    }
}
