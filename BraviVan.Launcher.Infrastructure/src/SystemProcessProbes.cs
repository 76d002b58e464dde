using System.ComponentModel;
using System.Diagnostics;
using BraviVan.Launcher.Application;

namespace BraviVan.Launcher.Infrastructure;

/// <summary>
/// No process id is excluded, so any process running from under the client root counts as a game.
/// </summary>
public sealed class SystemGameProcessProbe : IGameProcessProbe
{
    public bool IsAnyRunningUnder(string clientRoot) =>
        SystemLauncherProcessProbe.IsAnyRunningUnder(clientRoot, excludedProcessId: null);
}

public sealed class SystemLauncherProcessProbe : ILauncherProcessProbe
{
    public bool IsAnyOtherRunningUnder(string launcherRoot, int currentProcessId) =>
        IsAnyRunningUnder(launcherRoot, currentProcessId);

    /// <summary>
    /// Matches each live process by its main module's path; a process whose module can't be read
    /// (another user's, or one that exits meanwhile) is skipped.
    /// </summary>
    internal static bool IsAnyRunningUnder(string root, int? excludedProcessId)
    {
        // The trailing separator keeps a root of "C:\Game" from matching "C:\Game2\x.exe".
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
        {
            // Disposing here also covers the early return, so no process handle is left open.
            using (process)
            {
                try
                {
                    // HasExited and MainModule can throw for processes this user can't inspect;
                    // the catch below skips them.
                    if (process.Id == excludedProcessId || process.HasExited)
                        continue;
                    if (process.MainModule?.FileName is { } path &&
                        path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException)
                {
                }
            }
        }

        return false;
    }
}
