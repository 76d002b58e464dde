/*
 * Downloads the channel's release manifest and its detached signature, authenticates them with
 * ECDSA keys from configuration, and applies the release. SynchronizeAsync runs these steps in
 * order: read both documents under a 1 MiB cap, authenticate and cache the manifest (or reload the
 * cached one when the channel is unreachable), check that this launcher meets the manifest's
 * minimum version, apply the release transactionally, then prepare any launcher self-update. The
 * installation layout built from the configured root is shared by the cache, the update engine and
 * the launcher update preparer, and one HttpClient serves both the manifest reads and the artifact
 * downloads.
 */
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

public sealed class LauncherDistributionService
{
    private readonly DistributionConfiguration _configuration;
    private readonly HttpClient _httpClient;
    private readonly ILauncherLog _log;

    private readonly InstallationLayout _layout;
    private readonly IInstallationOperationLock _operationLock;
    private readonly IGameProcessProbe _gameProbe;
    private readonly EcdsaManifestAuthenticator _authenticator;

    /// <summary>
    /// Keys are decoded from Base64 here, so a malformed key fails at construction rather than
    /// during a sync. Absent lock and process probe default to the file-based lock and the system
    /// probe.
    /// </summary>
    public LauncherDistributionService(
        DistributionConfiguration configuration,
        HttpClient httpClient,
        ILauncherLog log,
        IInstallationOperationLock? operationLock = null,
        IGameProcessProbe? gameProbe = null,
        string channel = "alpha")
    {
        _configuration = configuration;
        _httpClient = httpClient;
        _log = log;

        _layout = new InstallationLayout(_configuration.InstallationRoot);
        _operationLock = operationLock ?? new FileInstallationOperationLock();
        _gameProbe = gameProbe ?? new SystemGameProcessProbe();
        _authenticator = new EcdsaManifestAuthenticator(
            _configuration.PublicKeys.ToDictionary(
                static pair => pair.Key,
                static pair => Convert.FromBase64String(pair.Value),
                StringComparer.Ordinal),
            channel);
    }

    public async Task<DistributionResult> SynchronizeAsync(
        IProgress<DistributionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new DistributionProgress(DistributionProgressPhase.CheckingManifest));

        ManifestCache cache = new ManifestCache(_layout, _authenticator);
        AuthenticatedManifest manifest;
        try
        {
            byte[] manifestBytes = await ReadBoundedAsync(
                _configuration.ManifestUrl,
                1024 * 1024,
                cancellationToken);
            byte[] signatureBytes = await ReadBoundedAsync(
                _configuration.SignatureUrl,
                1024 * 1024,
                cancellationToken);

            // Authentication comes before Save, so the cache only ever receives an authenticated
            // manifest; an authentication failure is not caught below and ends the sync.
            manifest = _authenticator.Authenticate(manifestBytes, signatureBytes);
            cache.Save(manifest);
        }
        catch (Exception error) when (error is HttpRequestException ||
            (error is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Only an unreachable channel falls back to the last authentic manifest; a manifest
            // that fails authentication is never replaced by the cached one.
            _log.Error("manifest_channel_unavailable", "El canal no respondió; se usa el último manifiesto auténtico.", error);
            // The filter lets a caller's cancellation propagate, while a TaskCanceledException
            // without one, as HttpClient raises on timeout, counts as an unreachable channel.
            manifest = cache.Load();
        }

        // Runs for fresh and cached manifests alike, before the engine touches any files.
        EnsureLauncherCompatibility(manifest.Manifest.MinimumLauncherVersion);

        HttpArtifactDownloader downloader = new(_httpClient);
        DistributionResult result = await new TransactionalUpdateEngine(
                _layout,
                downloader,
                new SystemDiskSpaceProbe(),
                _log,
                _operationLock,
                _gameProbe)
            .ApplyAsync(manifest, progress, cancellationToken);
        // The self-update plan is prepared only after the release has been applied, and the
        // with-expression attaches it to the engine's result, null included.
        LauncherUpdatePlan? launcherUpdate = await new LauncherUpdatePreparer(_layout, downloader)
            .PrepareAsync(manifest, progress, cancellationToken);

        progress?.Report(new DistributionProgress(DistributionProgressPhase.Complete));
        return result with { LauncherUpdate = launcherUpdate };
    }

    /// <summary>
    /// Reads at most maximumBytes; a longer document is refused rather than truncated.
    /// </summary>
    private async Task<byte[]> ReadBoundedAsync(
        Uri url,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        using Stream stream = await _httpClient.GetStreamAsync(url, cancellationToken);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[81_920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            // The size is checked before each write, so nothing past the limit is buffered: with a
            // 1,048,576-byte limit, 1,040,000 buffered plus a 10,000-byte read gives 1,050,000 and
            // throws, while a total of exactly 1,048,576 is accepted.
            if (buffer.Length + read > maximumBytes)
            {
                throw new DistributionException("El documento del canal supera el tamaño permitido.");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    private static void EnsureLauncherCompatibility(string minimumVersion)
    {
        if (!Version.TryParse(minimumVersion, out Version? minimum))
        {
            throw new DistributionException("El manifest contiene una versión mínima de launcher inválida.");
        }

        // Without an assembly version the launcher counts as 0.0, so any higher minimum refuses
        // the release.
        Version current = typeof(LauncherDistributionService).Assembly.GetName().Version ?? new Version(0, 0);
        if (current < minimum)
        {
            throw new DistributionException($"La release requiere launcher {minimum} o posterior.");
        }
    }
}
