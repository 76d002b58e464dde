/*
 * Resolves the game's language from a stored language and a stored policy version, and writes both
 * back on save or before launch. Save stamps the current policy version, so later resolution
 * returns the chosen language as stored. ApplyBeforeLaunch rewrites the language only when
 * resolution changed it, and the version only when it is missing or older.
 */
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Application;

/// <summary>
/// Orquesta la lectura y escritura del idioma global de BraviVan.
/// Aplica la política de migración que fuerza Català en primera ejecución.
/// </summary>
public sealed class GameLanguageService(IGameLanguageStore store)
{
    public const int CurrentPolicyVersion = 1;
    private readonly IGameLanguageStore _store = store;

    public GameLanguage GetEffectiveLanguage()
    {
        var language = _store.ReadLanguage();
        var policyVersion = _store.ReadPolicyVersion();

        return ResolveEffectiveLanguage(language, policyVersion);
    }

    public void Save(GameLanguage language)
    {
        Validate(language);
        _store.WriteLanguage(language);
        _store.WritePolicyVersion(CurrentPolicyVersion);
    }

    public GameLanguage ApplyBeforeLaunch()
    {
        var language = _store.ReadLanguage();
        var policyVersion = _store.ReadPolicyVersion();
        var effective = ResolveEffectiveLanguage(language, policyVersion);

        if (language != effective)
        {
            _store.WriteLanguage(effective);
        }

        // Stamping the version stops the Spanish override from applying again on the next launch.
        if (policyVersion is null || policyVersion < CurrentPolicyVersion)
        {
            _store.WritePolicyVersion(CurrentPolicyVersion);
        }

        return effective;
    }

    private static GameLanguage ResolveEffectiveLanguage(
        GameLanguage? language,
        int? policyVersion)
    {
        if (language is not null &&
            policyVersion is not null and >= CurrentPolicyVersion)
        {
            return language.Value;
        }

        // Example: Spanish stored with version null or 0 resolves to Catalan, and
        // ApplyBeforeLaunch then stores Catalan with version 1. A user who later saves Spanish
        // gets version 1 as well, so the first branch returns Spanish from then on.
        if (language is not null &&
            (policyVersion is null or < CurrentPolicyVersion) &&
            language == GameLanguage.Spanish)
        {
            return GameLanguage.Catalan;
        }

        if (language is not null)
        {
            return language.Value;
        }

        // An empty store also resolves to Catalan, and ApplyBeforeLaunch then writes it because
        // null differs from Catalan.
        return GameLanguage.Catalan;
    }

    private static void Validate(GameLanguage language)
    {
        if (!Enum.IsDefined(language))
        {
            throw new ArgumentOutOfRangeException(
                nameof(language),
                language,
                "Idioma no reconocido.");
        }
    }
}
