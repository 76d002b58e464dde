namespace BraviVan.Launcher.Application;

/// <summary>Detects a live process executing from the client installation root.</summary>
public interface IGameProcessProbe
{
    /// <summary>True when a non-exited process has a path under the supplied client root.</summary>
    bool IsAnyRunningUnder(string clientRoot);
}
