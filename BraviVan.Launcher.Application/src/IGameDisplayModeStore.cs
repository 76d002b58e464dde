using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Application;

/// <summary>Persists only the client-consumed display preference.</summary>
public interface IGameDisplayModeStore
{
    /// <summary>Reads the current preference or null if absent or malformed.</summary>
    GameDisplayMode? Read();

    /// <summary>Writes the CurrentUser preference.</summary>
    void Write(GameDisplayMode mode);
}
