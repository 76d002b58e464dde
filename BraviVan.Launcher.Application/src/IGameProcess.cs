using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVan.Launcher.Application;

/// <summary>Single live representation of a resumed game process.</summary>
public interface IGameProcess : IAsyncDisposable
{
    /// <summary>Operating-system process identifier.</summary>
    int Id { get; }

    /// <summary>True after the process has exited.</summary>
    bool HasExited { get; }

    /// <summary>Exit code when exited; otherwise null.</summary>
    int? ExitCode { get; }

    /// <summary>Native main-window handle as returned by the platform, or zero.</summary>
    nint MainWindowHandle { get; }

    /// <summary>Main window title when present.</summary>
    string MainWindowTitle { get; }

    /// <summary>Reloads volatile properties from the operating system.</summary>
    void Refresh();

    /// <summary>Waits until the process has completely exited.</summary>
    Task WaitForExitAsync(CancellationToken cancellationToken);

    /// <summary>Requests main-window close, then forcibly stops if still alive after the timeout.</summary>
    Task StopAsync(CancellationToken cancellationToken);
}
