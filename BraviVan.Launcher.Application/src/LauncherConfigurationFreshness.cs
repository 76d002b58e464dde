namespace BraviVan.Launcher.Application;

/// <summary>Usability state for a verified configuration at a given monotonic time.</summary>
public enum LauncherConfigurationFreshness
{
    /// <summary>The network snapshot is inside its bounded validity window.</summary>
    Current,

    /// <summary>A recently verified snapshot may permit only an already-open client path.</summary>
    CachedOpen,

    /// <summary>No current healthy authority is available.</summary>
    Unavailable,
}
