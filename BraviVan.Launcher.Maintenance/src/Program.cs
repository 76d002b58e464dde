using System.Diagnostics;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Maintenance;

/// <summary>
/// Activates a prepared launcher update once the launcher that staged it has exited, then starts
/// the new launcher.
/// </summary>
public static class Program
{
    private const string Usage =
        "Uso: BraviVan.Launcher.Maintenance.exe --activate <pid del launcher> <directorio preparado> <raíz de instalación>";

    public static int Main(string[] args)
    {
        if (args.Length != 4 || args[0] != "--activate" || !int.TryParse(args[1], out var launcherProcessId))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        WaitForExit(launcherProcessId);
        var layout = new InstallationLayout(args[3]);
        if (!Activate(layout, args[2]))
            return 1;
        using var started = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(layout.LauncherCurrent, "BraviVan.Launcher.Wpf.exe"),
            WorkingDirectory = layout.LauncherCurrent,
            UseShellExecute = false
        });
        return 0;
    }

    private static void WaitForExit(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            process.WaitForExit();
        }
        catch (ArgumentException)
        {
            // No process has that id any more: it has already exited.
        }
    }

    /// <summary>
    /// Keeps the running tree as Launcher/previous; when the staged tree can't take its place,
    /// previous goes back to Launcher/current.
    /// </summary>
    private static bool Activate(InstallationLayout layout, string stagedDirectory)
    {
        if (Directory.Exists(layout.LauncherPrevious))
            Directory.Delete(layout.LauncherPrevious, recursive: true);
        if (Directory.Exists(layout.LauncherCurrent))
            Directory.Move(layout.LauncherCurrent, layout.LauncherPrevious);
        try
        {
            Directory.Move(stagedDirectory, layout.LauncherCurrent);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("No se pudo activar la actualización del launcher: " + error.Message);
            if (Directory.Exists(layout.LauncherPrevious))
                Directory.Move(layout.LauncherPrevious, layout.LauncherCurrent);
            return false;
        }
    }
}
