using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVan.Launcher.Application;

/// <summary>Single non-null handle returned to the UI only after the child is resumed.</summary>
public sealed class RunningGameSession : IAsyncDisposable
{
    private readonly IGameProcess _process;

    /// <summary>
    /// Internal so that only this assembly can wrap a process, keeping each session tied to a
    /// process handle.
    /// </summary>
    internal RunningGameSession(IGameProcess process)
    {
        // The session owns the handle; disposing it releases the handle but leaves the game
        // running.
        _process = process;
    }

    /// <summary>Operating-system process identifier.</summary>
    public int ProcessId => _process.Id;

    /// <summary>Waits until the process completely exits.</summary>
    public Task WaitForExitAsync(CancellationToken cancellationToken = default)
        => _process.WaitForExitAsync(cancellationToken);

    /// <summary>Releases the process handle without terminating the game.</summary>
    public ValueTask DisposeAsync() => _process.DisposeAsync();
}
