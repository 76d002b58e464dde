using System.Text.Json;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

public static class JsonLauncherConfigurationLoader
{
    /// <summary>
    /// Relative paths are resolved against the settings file's directory, not the current working
    /// directory.
    /// </summary>
    public static LauncherConfiguration Load(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
            throw new LauncherConfigurationException("No se encontró la configuración local del launcher.");
        var raw = File.ReadAllText(fullPath);
        // Names match case-insensitively here, unlike the manifest parsing. A JSON null document
        // is rejected.
        var settings = JsonSerializer.Deserialize<LauncherSettingsDocument>(raw,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new LauncherConfigurationException("La configuración local está vacía.");
        var baseDirectory = Path.GetDirectoryName(fullPath)!;
        var client = string.IsNullOrWhiteSpace(settings.ClientExecutable) ||
            Path.IsPathFullyQualified(settings.ClientExecutable)
            ? settings.ClientExecutable
            : Path.GetFullPath(settings.ClientExecutable, baseDirectory);
        // Distribution stays null when the section is absent. Both URLs must be absolute, or the
        // Uri constructor throws UriFormatException.
        DistributionConfiguration? distribution = null;
        if (settings.Distribution is not null)
        {
            distribution = new DistributionConfiguration(
                Path.IsPathFullyQualified(settings.Distribution.InstallationRoot)
                    ? settings.Distribution.InstallationRoot
                    : Path.GetFullPath(settings.Distribution.InstallationRoot, baseDirectory),
                new Uri(settings.Distribution.ManifestUrl, UriKind.Absolute),
                new Uri(settings.Distribution.SignatureUrl, UriKind.Absolute),
                settings.Distribution.PublicKeys);
        }
        // A blank PublicApiBaseUrl yields null, while an omitted one keeps the default.
        // StartupTimeoutSeconds of 15 becomes 15 s.
        var configuration = new LauncherConfiguration(settings.Channel, settings.Release, client,
            settings.LauncherMutex, TimeSpan.FromSeconds(settings.StartupTimeoutSeconds),
            settings.NewsTitle, settings.NewsBody, settings.ServerStatus, distribution,
            string.IsNullOrWhiteSpace(settings.PublicApiBaseUrl)
                ? null
                : new Uri(settings.PublicApiBaseUrl, UriKind.Absolute));
        configuration.Validate();
        return configuration;
    }

    /// <summary>
    /// Defaults apply only to properties missing from the file.
    /// </summary>
    private sealed record LauncherSettingsDocument(string Channel = "", string Release = "",
        string ClientExecutable = "", string LauncherMutex = "", int StartupTimeoutSeconds = 15,
        string NewsTitle = "", string NewsBody = "", string ServerStatus = "No integrado",
        string PublicApiBaseUrl = "https://portal.example",
        DistributionSettingsDocument? Distribution = null);

    private sealed record DistributionSettingsDocument(string InstallationRoot,
        string ManifestUrl, string SignatureUrl,
        IReadOnlyDictionary<string, string> PublicKeys);
}
