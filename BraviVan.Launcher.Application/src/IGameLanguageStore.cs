using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Application;

/// <summary>Persists only the client-consumed language and bounded new-user policy marker.</summary>
public interface IGameLanguageStore
{
    /// <summary>Reads the current language or null when absent or malformed.</summary>
    GameLanguage? ReadLanguage();

    /// <summary>Writes the CurrentUser language value.</summary>
    void WriteLanguage(GameLanguage language);

    /// <summary>Reads the marker or null when absent or malformed.</summary>
    int? ReadPolicyVersion();

    /// <summary>Writes the CurrentUser policy version marker.</summary>
    void WritePolicyVersion(int version);
}
