/*
 * Stores the game's language selection as a three-letter REG_SZ code, and a positive DWORD
 * language-policy version, under the same current-user registry key. Each read opens the key
 * read-only and returns null when the key or value is missing. Each write creates the key if it is
 * absent. Parsing rejects wrong registry types and unrecognised codes with InvalidDataException.
 * The writers reject out-of-range arguments with ArgumentOutOfRangeException, so anything they
 * store reads back through ParseLanguage and ParsePolicyVersion.
 */
using Microsoft.Win32;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

public sealed class WindowsRegistryGameLanguageStore : IGameLanguageStore
{
    internal const string GameKeyPath = @"Software\Webzen\Mu\Config";
    internal const string LanguageValueName = "LangSelection";
    internal const string PolicyVersionValueName = "BraviVanLanguagePolicyVersion";

    public GameLanguage? ReadLanguage()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(GameKeyPath, writable: false);

        // A missing key leaves value null through the null-conditional, so the key! below is
        // reached only when the key exists.
        object? value = key?.GetValue(
            LanguageValueName,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);

        return value is null
            ? null
            : ParseLanguage(value, key!.GetValueKind(LanguageValueName));
    }

    public void WriteLanguage(GameLanguage language)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(GameKeyPath, writable: true)
            ?? throw new UnauthorizedAccessException("No se pudo abrir la configuración local de MU para escritura.");

        key.SetValue(LanguageValueName, ToRegistryValue(language), RegistryValueKind.String);
    }

    public int? ReadPolicyVersion()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(GameKeyPath, writable: false);

        object? value = key?.GetValue(
            PolicyVersionValueName,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);

        return value is null
            ? null
            : ParsePolicyVersion(value, key!.GetValueKind(PolicyVersionValueName));
    }

    public void WritePolicyVersion(int version)
    {
        // Zero and negative versions are refused before the registry is touched, matching
        // ParsePolicyVersion's rule that stored versions are at least 1.
        if (version < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(version), version, "La versión de política debe ser positiva.");
        }

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(GameKeyPath, writable: true)
            ?? throw new UnauthorizedAccessException("No se pudo abrir la configuración local del launcher para escritura.");

        key.SetValue(PolicyVersionValueName, version, RegistryValueKind.DWord);
    }

    internal static GameLanguage ParseLanguage(object value, RegistryValueKind kind)
    {
        // The switch below compares exactly and is case-sensitive, so "eng" is rejected.
        if (kind != RegistryValueKind.String || value is not string code)
        {
            throw new InvalidDataException("LangSelection debe ser un valor REG_SZ.");
        }

        return code switch
        {
            "Eng" => GameLanguage.English,
            "Por" => GameLanguage.Portuguese,
            "Spn" => GameLanguage.Spanish,
            "Cat" => GameLanguage.Catalan,
            _ => throw new InvalidDataException("LangSelection contiene un valor no reconocido.")
        };
    }

    /// <summary>
    /// This is the exact inverse of ParseLanguage. For example, Spanish is written as "Spn", which
    /// reads back as Spanish.
    /// </summary>
    internal static string ToRegistryValue(GameLanguage language) => language switch
    {
        GameLanguage.English => "Eng",
        GameLanguage.Portuguese => "Por",
        GameLanguage.Spanish => "Spn",
        GameLanguage.Catalan => "Cat",
        _ => throw new ArgumentOutOfRangeException(nameof(language), language, "Idioma no reconocido.")
    };

    internal static int ParsePolicyVersion(object value, RegistryValueKind kind)
    {
        // A DWORD stored as 0 passes the type check but is still rejected, so ReadPolicyVersion
        // never returns a value below 1.
        if (kind != RegistryValueKind.DWord || value is not int version || version < 1)
        {
            throw new InvalidDataException("BraviVanLanguagePolicyVersion debe ser un REG_DWORD positivo.");
        }

        return version;
    }
}
