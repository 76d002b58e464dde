namespace BraviVan.Launcher.Application;

/// <summary>Reports available capacity for the installation root.</summary>
public interface IDiskSpaceProbe
{
    /// <summary>Available bytes for the current principal at the supplied path.</summary>
    long GetAvailableBytes(string path);
}
