/*
 * Keeps the game's display mode in a store, falling back to Windowed when nothing is stored, and
 * rejects undefined enum values on save.
 */
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Application;

public sealed class GameDisplayModeService(IGameDisplayModeStore store)
{
    private readonly IGameDisplayModeStore _store = store;

    public GameDisplayMode GetEffectiveMode() =>
        _store.Read() ?? GameDisplayMode.Windowed;

    public void Save(GameDisplayMode mode)
    {
        Validate(mode);
        _store.Write(mode);
    }

    public GameDisplayMode ApplyBeforeLaunch()
    {
        var mode = GetEffectiveMode();
        // Even an unchanged or defaulted mode is written, so a concrete value is in the store
        // before the client starts.
        _store.Write(mode);
        return mode;
    }

    private static void Validate(GameDisplayMode mode)
    {
        if (!Enum.IsDefined(mode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(mode),
                mode,
                "Modo de pantalla no reconocido.");
        }
    }
}
