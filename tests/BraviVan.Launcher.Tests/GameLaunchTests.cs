/*
 * Runs the launch coordinator against real shell scripts, a real named mutex and the file-based
 * installation lock, with in-memory language and display-mode stores shared by every coordinator
 * the class builds. Client writes an executable sh script under the temporary folder and returns a
 * configuration with a unique mutex name and a 500 ms startup timeout. Coordinator wires the
 * stores, the lock and a log folder into a GameLaunchCoordinator, and can replace the process
 * starter. The language tests check the migration from Spanish to Catalan that is applied before
 * each launch.
 */
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;
using BraviVan.Launcher.Infrastructure;

namespace BraviVan.Launcher.Tests;

public sealed class GameLaunchTests : IDisposable
{
    /// <summary>
    /// Deleted with its contents in Dispose; xUnit makes a new instance for each test, so each test
    /// gets its own folder.
    /// </summary>
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// Starts as Spanish with no policy version, so the first launch is expected to move it to
    /// Catalan and stamp version 1.
    /// </summary>
    private readonly MemoryLanguageStore _language = new() { Language = GameLanguage.Spanish };
    private readonly MemoryDisplayModeStore _display = new();
    /// <summary>
    /// Shared with every coordinator, so a test can hold the lock itself and observe the conflict
    /// it causes.
    /// </summary>
    private readonly FileInstallationOperationLock _lock = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task LaunchStartsTheClientWithItsSettingsAndContract()
    {
        // The script copies the runtime contract from its working folder into seen.json, so the
        // contract's content can be read after the process exits.
        var configuration = Client("cat bravivan-runtime-contract.json > seen.json");

        var session = await Coordinator().LaunchAsync(configuration);
        await session.WaitForExitAsync();

        // Rebuilds the start info only to learn where the contract file was written.
        var contract = GameLaunchPlanner.BuildStartInfo(configuration, GameLanguage.Catalan).ContractPath;
        Assert.Contains("Catalan", File.ReadAllText(_temp.Combine("client", "seen.json")));
        // The stored Spanish with no policy version was migrated to Catalan and version 1 before
        // the launch.
        Assert.Equal((GameLanguage.Catalan, 1), (_language.Language, _language.PolicyVersion));
        // With no saved mode, the launch leaves Windowed stored.
        Assert.Equal(GameDisplayMode.Windowed, _display.Mode);
        // The contract outlives the client process and is removed only when the session is
        // disposed.
        Assert.True(File.Exists(contract));
        await session.DisposeAsync();
        Assert.False(File.Exists(contract));
        // A non-null mutex here means the disposed session no longer holds the launcher mutex.
        using var mutex = new SystemNamedMutexFactory().TryCreate(configuration.LauncherMutex);
        Assert.NotNull(mutex);
    }

    [Fact]
    public async Task LaunchIsRefusedWhileHeldMissingOrNotStartable()
    {
        var configuration = Client("exit 0");
        // Holding the launcher mutex from the test makes the coordinator report AlreadyRunning.
        using (new SystemNamedMutexFactory().TryCreate(configuration.LauncherMutex))
        {
            var running = await Assert.ThrowsAsync<GameLaunchException>(() => Coordinator().LaunchAsync(configuration));
            Assert.Equal(LaunchFailureKind.AlreadyRunning, running.Kind);
        }

        // The installation lock is keyed by the client's folder; holding it yields
        // SessionConflict.
        using (await _lock.AcquireAsync(Path.GetDirectoryName(configuration.ClientExecutable)!, default))
        {
            var conflict = await Assert.ThrowsAsync<GameLaunchException>(() => Coordinator().LaunchAsync(configuration));
            Assert.Equal(LaunchFailureKind.SessionConflict, conflict.Kind);
        }

        // An executable path that does not exist is classified as ClientMissing.
        var missing = await Assert.ThrowsAsync<GameLaunchException>(() =>
            Coordinator().LaunchAsync(configuration with { ClientExecutable = _temp.Combine("client", "none.sh") }));
        Assert.Equal(LaunchFailureKind.ClientMissing, missing.Kind);

        // Removing the execute bit leaves the file present but unstartable, which is expected as
        // ClientRejected.
        File.SetUnixFileMode(configuration.ClientExecutable, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var rejected = await Assert.ThrowsAsync<GameLaunchException>(() => Coordinator().LaunchAsync(configuration));
        Assert.Equal(LaunchFailureKind.ClientRejected, rejected.Kind);
    }

    /// <summary>
    /// A managed client must show its main window within the startup timeout. A script that exits
    /// gives EarlyExit, and one that sleeps past the 500 ms timeout gives Timeout. A null script
    /// swaps in ErrorWindowProcess, whose window title is an error; that case gives StartFailed
    /// after the process is stopped.
    /// </summary>
    [Theory]
    [InlineData("exit 0", LaunchFailureKind.EarlyExit)]
    [InlineData("exec sleep 30", LaunchFailureKind.Timeout)]
    [InlineData(null, LaunchFailureKind.StartFailed)]
    public async Task ManagedClientMustShowItsWindow(string? script, LaunchFailureKind expected)
    {
        // A managed configuration carries a distribution rooted at the temporary folder; in the
        // null case the script is still written, but the replacement starter never runs it.
        var configuration = Client(script ?? "exit 0", managed: true);
        var errorWindow = new ErrorWindowProcess();

        var error = await Assert.ThrowsAsync<GameLaunchException>(() =>
            Coordinator(script is null ? errorWindow : null).LaunchAsync(configuration));

        Assert.Equal(expected, error.Kind);
        Assert.Equal(script is null, errorWindow.Stopped);
        // Every failure must remove the runtime contract, so no json file may remain in the client
        // folder.
        Assert.Empty(Directory.GetFiles(_temp.Combine("client"), "*.json"));
        // The mutex must be free again after a failed launch.
        using var mutex = new SystemNamedMutexFactory().TryCreate(configuration.LauncherMutex);
        Assert.NotNull(mutex);
    }

    [Fact]
    public async Task CallerCancellationIsNotATimeout()
    {
        // A 30 s startup timeout against a 300 ms cancellation ensures the caller's token ends the
        // wait; the test expects an OperationCanceledException, not a GameLaunchException of kind
        // Timeout.
        var configuration = Client("exec sleep 30", managed: true) with { StartupTimeout = TimeSpan.FromSeconds(30) };
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Coordinator().LaunchAsync(configuration, cancellation.Token));
    }

    /// <summary>
    /// Without policy version 1, any stored value, including none, becomes Catalan; with it, a
    /// stored Spanish is kept. In every case the store ends at version 1.
    /// </summary>
    [Theory]
    [InlineData(null, null, GameLanguage.Catalan)]
    [InlineData(GameLanguage.Spanish, null, GameLanguage.Catalan)]
    [InlineData(GameLanguage.Spanish, 1, GameLanguage.Spanish)]
    public void LanguagePolicyMigratesSpanishOnce(GameLanguage? stored, int? policy, GameLanguage expected)
    {
        var store = new MemoryLanguageStore { Language = stored, PolicyVersion = policy };

        Assert.Equal(expected, new GameLanguageService(store).ApplyBeforeLaunch());
        Assert.Equal((expected, 1), (store.Language, store.PolicyVersion));
    }

    [Fact]
    public void SavedSpanishSurvivesLaterLaunches()
    {
        // The first call migrates the fixture's Spanish to Catalan; a later explicit Save of
        // Spanish must not be undone by the next launch.
        var service = new GameLanguageService(_language);
        Assert.Equal(GameLanguage.Catalan, service.ApplyBeforeLaunch());

        service.Save(GameLanguage.Spanish);

        Assert.Equal(GameLanguage.Spanish, service.ApplyBeforeLaunch());
    }

    /// <summary>
    /// Each call builds a new coordinator, but all of them share the class's stores, lock and log
    /// folder, so state left by one launch is seen by the next.
    /// </summary>
    private GameLaunchCoordinator Coordinator(IGameProcessStarter? starter = null) => new(
        new SystemNamedMutexFactory(),
        starter ?? new SystemGameProcessStarter(),
        _lock,
        new GameDisplayModeService(_display),
        new GameLanguageService(_language),
        new LocalFileLauncherLog(_temp.Combine("Logs")));

    /// <summary>A client script; a managed client's installation root is the temporary folder.</summary>
    private LauncherConfiguration Client(string script, bool managed = false)
    {
        // Every call rewrites the same game.sh, so within a test the latest script wins.
        var executable = _temp.Combine("client", "game.sh");
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        File.WriteAllText(executable, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Only managed configurations get a distribution, with the temporary folder as
        // installation root and an empty key table.
        var distribution = managed
            ? new DistributionConfiguration(_temp.Path, new Uri(ReleaseChannel.ManifestUrl),
                new Uri(ReleaseChannel.SignatureUrl), new Dictionary<string, string>())
            : null;
        // A GUID in the mutex name keeps tests from contending for one mutex; the 500 ms timeout
        // keeps the Timeout case short.
        return new LauncherConfiguration("alpha", "r1", executable, "bravivan-test-" + Guid.NewGuid().ToString("N"),
            TimeSpan.FromMilliseconds(500), "", "", "", distribution, null);
    }

    /// <summary>The platform's view of a client whose main window is titled "Error".</summary>
    private sealed class ErrorWindowProcess : IGameProcessStarter, IGameProcess
    {
        /// <summary>
        /// Set only by StopAsync, so the test can check whether the coordinator stopped the failed
        /// client.
        /// </summary>
        public bool Stopped { get; private set; }
        public int Id => 1;
        public bool HasExited => false;
        public int? ExitCode => null;
        /// <summary>
        /// A non-zero handle paired with an ERROR title describes a window that exists but reports
        /// an error.
        /// </summary>
        public nint MainWindowHandle => 1;
        public string MainWindowTitle => "ERROR";

        /// <summary>
        /// Returns itself, so the starter and the process are the same object and no
        /// operating-system process is created.
        /// </summary>
        public Task<IGameProcess> StartAsync(GameStartInfo startInfo, CancellationToken cancellationToken) =>
            Task.FromResult<IGameProcess>(this);

        public void Refresh()
        {
        }

        /// <summary>
        /// Completes at once, even though HasExited stays false.
        /// </summary>
        public Task WaitForExitAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Stopped = true;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
