/*
 * Starts the game client while holding an installation lock and a named mutex. Before starting, it
 * applies the resolved language and display mode, builds start info for that language, and creates
 * a runtime contract at the planned path. The installation lock is released when startup ends,
 * whether it fails or succeeds. On success the process, mutex and contract go into the returned
 * RunningGameSession. On failure, everything acquired so far is disposed and a started process is
 * stopped. Start and window-wait errors become GameLaunchException kinds, except a cancellation by
 * the caller, which is rethrown.
 */
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Application;

public sealed class GameLaunchCoordinator(
    INamedMutexFactory mutexFactory,
    IGameProcessStarter processStarter,
    IInstallationOperationLock operationLock,
    GameDisplayModeService displayModeService,
    GameLanguageService languageService,
    ILauncherLog log,
    TimeProvider? timeProvider = null)
{
    private readonly INamedMutexFactory _mutexFactory = mutexFactory;
    private readonly IGameProcessStarter _processStarter = processStarter;
    private readonly IInstallationOperationLock _operationLock = operationLock;
    private readonly GameDisplayModeService _displayModeService = displayModeService;
    private readonly GameLanguageService _languageService = languageService;
    private readonly ILauncherLog _log = log;
    private readonly TimeProvider _timeProvider =
        timeProvider ?? TimeProvider.System;

    public async Task<RunningGameSession> LaunchAsync(
        LauncherConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        IDisposable? ownership;
        try
        {
            // Without a Distribution section the client's own folder is the installation root.
            ownership = await _operationLock.TryAcquireAsync(
                configuration.Distribution?.InstallationRoot ??
                    Path.GetDirectoryName(configuration.ClientExecutable)!,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw new GameLaunchException(
                LaunchFailureKind.SessionConflict,
                "Se canceló la espera del cliente con un lock activo.");
        }

        // A null result, rather than an exception, signals that another operation currently owns
        // the installation.
        if (ownership is null)
        {
            throw new GameLaunchException(
                LaunchFailureKind.SessionConflict,
                "Update o diagnóstico está modificando el cliente.");
        }

        // These are declared outside the try so the outer catch can release whatever was acquired
        // before a failure; each stays null until its step succeeds.
        IDisposable? mutex = null;
        IDisposable? runtimeContract = null;
        IGameProcess? process = null;

        try
        {
            // The using disposes the installation lock when the block exits, including on the
            // successful return, so a running session never holds it.
            using (ownership)
            {
                mutex = _mutexFactory.TryCreate(configuration.LauncherMutex);
                if (mutex is null)
                {
                    throw new GameLaunchException(
                        LaunchFailureKind.AlreadyRunning,
                        "El cliente ya está abierto.");
                }

                // The language is resolved first because both the start info and the runtime
                // contract are built from it; the display mode result is not used here.
                var language = _languageService.ApplyBeforeLaunch();
                _ = _displayModeService.ApplyBeforeLaunch();

                var startInfo = GameLaunchPlanner.BuildStartInfo(
                    configuration,
                    language);

                runtimeContract = TemporaryGameRuntimeContract.Create(
                    startInfo.ContractPath,
                    language);

                try
                {
                    process = await _processStarter.StartAsync(
                        startInfo,
                        cancellationToken);

                    // For an Unknown build there is no window wait: the launch counts as complete
                    // as soon as the process has been started.
                    if (configuration.ClientBuild != ClientBuild.Unknown)
                    {
                        await WaitForMainWindowAsync(
                            process,
                            configuration.StartupTimeout,
                            cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // The process is stopped and disposed before the rethrow, and the outer catch
                    // then disposes these same objects again.
                    await CleanupFailedProcessAsync(process);
                    ownership.Dispose();
                    mutex.Dispose();
                    runtimeContract.Dispose();
                    // Only the caller's own cancellation stays a cancellation; the startup
                    // timeout is a launch failure.
                    if (cancellationToken.IsCancellationRequested)
                        throw;
                    throw new GameLaunchException(
                        LaunchFailureKind.Timeout,
                        "El cliente no publicó su ventana principal a tiempo.");
                }
                catch (Exception error)
                {
                    await CleanupFailedProcessAsync(process);
                    ownership.Dispose();
                    mutex.Dispose();
                    runtimeContract.Dispose();
                    // Launch exceptions from the window wait, such as EarlyExit or StartFailed,
                    // keep their kind. Any other error becomes ClientRejected, with the original
                    // error as the inner exception.
                    if (error is GameLaunchException)
                        throw;
                    throw new GameLaunchException(
                        LaunchFailureKind.ClientRejected,
                        "El cliente no inició con el contrato controlado.",
                        error);
                }

                _log.Information("client_started", "El cliente publicó su inicio controlado.");
                _log.Debug(
                    "client_start_execution",
                    "Security.Permissions",
                    additionalProperties: new Dictionary<string, string?>
                    {
                        ["demand_categories"] = GameRuntimeContract.StartExecutionDemandCategories(),
                        ["central_boundary"] = "AppContext.StartupTimeline"
                    });

                // The process, mutex and contract are handed to the session, while the using above
                // still releases the installation lock.
                return new RunningGameSession(
                    process,
                    mutex,
                    _log,
                    runtimeContract);
            }
        }
        catch
        {
            // This handles failures from any step after the lock was obtained, such as the mutex
            // conflict or the language, display and planning steps. It releases what exists and
            // rethrows the original exception unchanged.
            ownership.Dispose();
            mutex?.Dispose();
            runtimeContract?.Dispose();

            if (process is not null)
            {
                try
                {
                    await process.DisposeAsync();
                }
                catch (Exception disposeError)
                {
                    _log.Error(
                        "client_process_disposal_failed",
                        "No se pudo liberar el handle del proceso fallido.",
                        disposeError);
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Polls every 25 ms until a main window appears, the process exits, or the configured startup
    /// timeout or caller cancellation fires; both surface as OperationCanceledException.
    /// </summary>
    private async Task WaitForMainWindowAsync(
        IGameProcess process,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var timeoutSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // The linked source fires on either the caller's token or the timeout, which is why
        // LaunchAsync checks the caller's token to tell the two apart.
        timeoutSource.CancelAfter(timeout);
        while (true)
        {
            timeoutSource.Token.ThrowIfCancellationRequested();
            process.Refresh();
            if (process.HasExited)
            {
                throw new GameLaunchException(
                    LaunchFailureKind.EarlyExit,
                    "El cliente terminó antes de publicar su ventana principal.");
            }

            // A window titled Error, in any letter case, counts as the client refusing the
            // controlled start rather than as success.
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                if (string.Equals(
                    process.MainWindowTitle,
                    "Error",
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new GameLaunchException(
                        LaunchFailureKind.StartFailed,
                        "El cliente rechazó el inicio controlado.");
                }

                return;
            }

            // The delay runs on the injected TimeProvider. Example: a 10 s timeout allows at most
            // about 400 polls of 25 ms.
            await Task.Delay(
                TimeSpan.FromMilliseconds(25),
                _timeProvider,
                timeoutSource.Token);
        }
    }

    /// <summary>
    /// The process is stopped with CancellationToken.None, so cleanup still runs after a
    /// cancellation. A stop failure is only logged, and the handle is disposed either way.
    /// </summary>
    private async Task CleanupFailedProcessAsync(IGameProcess? process)
    {
        if (process is null)
        {
            return;
        }

        try
        {
            await process.StopAsync(CancellationToken.None);
        }
        catch (Exception error)
        {
            _log.Error(
                "client_cleanup_failed",
                "No se pudo cerrar el proceso fallido del cliente.",
                error);
        }
        finally
        {
            await process.DisposeAsync();
        }
    }
}
