namespace BraviVan.Launcher.Domain;

/// <summary>
/// Managed means the client is the one the launcher installs from the signed manifest.
/// </summary>
public enum ClientBuild
{
    Unknown,
    Managed
}

/// <summary>
/// Local launcher settings. Distribution is null when its section is absent; PublicApiBaseUrl is
/// null when its value is blank, and keeps its default when omitted.
/// </summary>
public sealed record LauncherConfiguration(
    string Channel,
    string Release,
    string ClientExecutable,
    string LauncherMutex,
    TimeSpan StartupTimeout,
    string NewsTitle,
    string NewsBody,
    string ServerStatus,
    DistributionConfiguration? Distribution,
    Uri? PublicApiBaseUrl)
{
    public ClientBuild ClientBuild => Distribution is null ? ClientBuild.Unknown : ClientBuild.Managed;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Channel) || string.IsNullOrWhiteSpace(Release) ||
            string.IsNullOrWhiteSpace(ClientExecutable) || string.IsNullOrWhiteSpace(LauncherMutex))
            throw new LauncherConfigurationException(
                "La configuración local requiere channel, release, clientExecutable y launcherMutex.");
        if (StartupTimeout <= TimeSpan.Zero)
            throw new LauncherConfigurationException("StartupTimeoutSeconds debe ser positivo.");
    }
}

/// <summary>
/// PublicKeys maps each key id to a Base64 SubjectPublicKeyInfo.
/// </summary>
public sealed record DistributionConfiguration(
    string InstallationRoot,
    Uri ManifestUrl,
    Uri SignatureUrl,
    IReadOnlyDictionary<string, string> PublicKeys);
