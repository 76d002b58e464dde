/*
 * Defines the allowed values for game display mode and game language.
 */
namespace BraviVan.Launcher.Domain;

public enum GameDisplayMode
{
    Fullscreen,
    Windowed
}

public enum GameLanguage
{
    English,
    Portuguese,
    Spanish,
    Catalan
}
