using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVan.Launcher.Application;

/// <summary>Single non-null handle returned to the UI only after the child is resumed.</summary>
public sealed class RunningGameSession : IAsyncDisposable
{
    private readonly IGameProcess _process;
    private readonly IDisposable _mutex;
    private readonly ILauncherLog _log;
    private readonly IDisposable _runtimeContract;

    /// <summary>
    /// Internal so that only this assembly can wrap a process, keeping each session tied to a
    /// process handle.
    /// </summary>
    internal RunningGameSession(
        IGameProcess process,
        IDisposable mutex,
        ILauncherLog log,
        IDisposable runtimeContract)
    {
        // The session owns the handle; disposing it releases the handle but leaves the game
        // running.
        _process = process;
        _mutex = mutex;
        _log = log;
        _runtimeContract = runtimeContract;
    }

    /// <summary>Operating-system process identifier.</summary>
    public int ProcessId => _process.Id;

    /// <summary>Waits until the process completely exits.</summary>
    public Task WaitForExitAsync(CancellationToken cancellationToken = default)
        => _process.WaitForExitAsync(cancellationToken);

    /// <summary>
    /// Releases the process handle without terminating the game, then the mutex and the runtime
    /// contract. A failure releasing one is logged and the others are still released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await _process.DisposeAsync();
        }
        catch (Exception error)
        {
            _log.Error("session_process_release_failed", "No se pudo liberar el handle del cliente.", error);
        }

        Release(_mutex, "session_mutex_release_failed", "No se pudo liberar el mutex del cliente.");
        Release(_runtimeContract, "session_contract_release_failed", "No se pudo borrar el contrato de inicio.");
    }

    private void Release(IDisposable resource, string eventName, string message)
    {
        try
        {
            resource.Dispose();
        }
        catch (Exception error)
        {
            _log.Error(eventName, message, error);
        }
    }
}
