namespace BraviVan.Launcher.Application;

/// <summary>Detects another process executing from a launcher installation.</summary>
public interface ILauncherProcessProbe
{
    /// <summary>True when another process executes from a path under the supplied root.</summary>
    bool IsAnyOtherRunningUnder(string launcherRoot, int currentProcessId);
}
