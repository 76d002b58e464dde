using System.Diagnostics;
using BraviVan.Launcher.Application;

namespace BraviVan.Launcher.Infrastructure;

public sealed class SystemGameProcessStarter : IGameProcessStarter
{
    public Task<IGameProcess> StartAsync(GameStartInfo startInfo, CancellationToken cancellationToken)
    {
        // Cancellation is only checked before starting; once the process is running the token has
        // no effect.
        cancellationToken.ThrowIfCancellationRequested();
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = startInfo.Executable,
            WorkingDirectory = startInfo.WorkingDirectory,
            UseShellExecute = false
        }) ?? throw new InvalidOperationException("No se pudo iniciar el proceso del cliente.");
        return Task.FromResult<IGameProcess>(new SystemGameProcess(process));
    }

    private sealed class SystemGameProcess(Process process) : IGameProcess
    {
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

        public int Id => process.Id;
        public bool HasExited => process.HasExited;
        /// <summary>
        /// Process.ExitCode throws before exit, hence null while running.
        /// </summary>
        public int? ExitCode => process.HasExited ? process.ExitCode : null;
        /// <summary>
        /// Window handle and title are cached by Process until Refresh is called.
        /// </summary>
        public nint MainWindowHandle => process.MainWindowHandle;
        public string MainWindowTitle => process.MainWindowTitle;

        public void Refresh() => process.Refresh();

        public Task WaitForExitAsync(CancellationToken cancellationToken) =>
            process.WaitForExitAsync(cancellationToken);

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (process.HasExited)
                return;
            // A process without a main window can't be asked to close and is stopped at once.
            if (process.CloseMainWindow())
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(CloseTimeout);
                // Only a timeout of the close wait is swallowed and falls through to Kill; the
                // caller's cancellation propagates.
                try
                {
                    await process.WaitForExitAsync(timeout.Token);
                    return;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                }
            }

            // Kills the whole tree so child processes of the client do not outlive it.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(cancellationToken);
        }

        /// <summary>Releases the handle only; the game keeps running.</summary>
        public ValueTask DisposeAsync()
        {
            process.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
