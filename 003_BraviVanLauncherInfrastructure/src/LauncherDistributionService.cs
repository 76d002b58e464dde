using System.Collections.Concurrent;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraviVan.Launcher.Infrastructure;

public sealed class LauncherDistributionService
{
    private DistributionConfiguration configuration;
    private HttpClient httpClient;
    private ILauncherLog log;

    private readonly InstallationLayout _layout;
    private readonly IInstallationOperationLock _operationLock;
    private readonly IGameProcessProbe _gameProbe;
    private readonly EcdsaManifestAuthenticator _authenticator;

    public LauncherDistributionService(
        DistributionConfiguration configuration,
        HttpClient httpClient,
        ILauncherLog log,
        IInstallationOperationLock? operationLock = null,
        IGameProcessProbe? gameProbe = null,
        string channel = "alpha")
    {
        this.configuration = configuration;
        this.httpClient = httpClient;
        this.log = log;

        _layout = new InstallationLayout(this.configuration.InstallationRoot);
        _operationLock = operationLock ?? new FileInstallationOperationLock();
        _gameProbe = gameProbe ?? new SystemGameProcessProbe();
        // Key ids match ordinally. A value that is not valid Base64 throws at construction.
        _authenticator = new EcdsaManifestAuthenticator(
            this.configuration.PublicKeys.ToDictionary(
                static pair => pair.Key,
                static pair => Convert.FromBase64String(pair.Value),
                StringComparer.Ordinal),
            channel);
    }

    public async Task<DistributionResult> SynchronizeAsync(
        IProgress<DistributionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new DistributionProgress(DistributionStage.Metadata, "Inspeccionando launcher...", null));

        ManifestCache cache = new ManifestCache(_layout);
        AuthenticatedManifest? cachedManifest = await cache.TryLoadAuthenticatedAsync(
            _authenticator,
            cancellationToken);

        // The channel comes from the cached manifest when one authenticates, and is "alpha"
        // otherwise; the constructor's channel argument is used only by the authenticator.
        string manifestUrl = new HttpChannelEndpoint(
            configuration.ManifestEndpoint,
            cachedManifest?.Manifest.Channel ?? "alpha").Url;
        using Stream manifestStream =
            await httpClient.GetStreamAsync(manifestUrl, cancellationToken);
        // The limit passed is 1024 * 1024 = 1,048,576 bytes.
        byte[] manifestBytes = await ReadBoundedAsync(
            manifestStream,
            1024 * 1024,
            cancellationToken);

        // Authentication comes before the bytes are cached or read, so an unverified manifest is
        // never saved or acted on.
        AuthenticatedManifest manifest = _authenticator.Authenticate(manifestBytes);

        // Digests are compared ignoring case, so two hex forms of one digest do not cause a
        // rewrite.
        if (cachedManifest is null ||
            !string.Equals(manifest.Digest, cachedManifest.Digest, StringComparison.OrdinalIgnoreCase))
        {
            await cache.SaveAsync(manifestBytes, cancellationToken);
        }

        EnsureLauncherCompatibility(manifest.Manifest.MinimumLauncherVersion);

        LauncherUpdatePlan? launcherUpdate = new ReleasePlanner(_layout, configuration).CreateLauncherUpdate(manifest.Manifest);

        if (launcherUpdate is not null)
        {
            progress?.Report(new DistributionProgress(
                DistributionStage.Launcher,
                $"Actualizando launcher a {launcherUpdate.Version}...",
                null));

            DistributionResult launcherResult =
                await new LauncherSelfUpdater(_layout, httpClient, log)
                    .ApplyAsync(launcherUpdate, manifestBytes, manifest.Manifest.SignatureAlgorithm, cancellationToken);

            // A successful self-update ends this call without touching game files. A failed one
            // falls through and the game update continues with the current launcher.
            if (launcherResult.Success)
            {
                return launcherResult;
            }
        }

        using IDisposable _ = _operationLock.Acquire(_layout.OperationLockFile);
        // This check runs while the operation lock is held, so no other holder of that lock can
        // start an update between the check and the file changes.
        if (_gameProbe.AnyGameProcessIsRunning(_layout.InstallationRoot))
        {
            throw new DistributionException(
                "El cliente del juego está abierto. Ciérralo antes de actualizar.");
        }

        ReleasePlanner planner = new(_layout, configuration);
        ReleasePlan plan = planner.CreatePlan(manifest.Manifest);
        DistributionTransaction transaction = new(_layout);
        DistributionStateStore stateStore = new(_layout);
        HttpArtifactDownloader downloader = new(
            httpClient,
            manifest.Manifest.DistributionBaseUrl,
            manifest.Manifest.MinimumBytesPerSecond);

        // An interrupted transaction is recovered before the disk check and before any new
        // download, so leftover staging does not skew either one.
        transaction.RecoverInterruptedTransaction();
        CheckDiskSpace(plan);

        PersistentDistributionState localState = await stateStore.LoadAsync();

        progress?.Report(new DistributionProgress(
            DistributionStage.Artifacts,
            $"Descargando {manifest.Manifest.RequiredRuntimeClass} {manifest.Manifest.RuntimeIdentifier}...",
            null));

        // The same compatibility check is passed in as a callback for the runtime family step.
        await new RuntimeFamilyPreparationPolicy(
                _layout,
                _authenticator.TrustedKeysById,
                manifest.Manifest.RequiredRuntimeClass,
                manifest.Manifest.SignatureAlgorithm,
                _authenticator.Channel)
            .EnsureAsync(manifest.Manifest, downloader, cancellationToken, EnsureLauncherCompatibility);

        RemoteSyncService sync = new(
            configuration.RemoteFiles,
            new SemaphoreSlim(configuration.MaximumConcurrentDownloads),
            cancellationToken);

        void SetCurrent(string file)
        {
            progress?.Report(new DistributionProgress(DistributionStage.Files, file, null));
        }

        await sync.SynchronizeAsync(SetCurrent);

        progress?.Report(new DistributionProgress(DistributionStage.Artifacts, "Descargando client-data...", null));

        var artifacts = plan.ArtifactsToInstall
            .Select(z => new DownloadRequest(z, _layout.ArtifactFile(manifest.Manifest.Release, z), OverwriteExisting: true))
            .ToArray();

        ParallelOptions parallel = new()
        {
            MaxDegreeOfParallelism = configuration.MaximumConcurrentDownloads,
            CancellationToken = cancellationToken
        };

        // Progress<T> posts each report to the context captured here, so reports from parallel
        // downloads do not run on worker threads.
        IProgress<ArtifactDownloadProgress>? artifactProgress = progress is null
            ? null
            : new Progress<ArtifactDownloadProgress>(value =>
                progress.Report(new DistributionProgress(DistributionStage.Artifacts, $"client-data {value.Percentage:F1}%", null, value.Percentage)));

        // One failed or cancelled download faults the whole wait, so staging and commit are never
        // reached with partial artifacts.
        await Parallel.ForEachAsync(artifacts, parallel, async (request, token) =>
            await downloader.DownloadToFileAsync(request, artifactProgress, token));

        progress?.Report(new DistributionProgress(DistributionStage.Staging, "Preparando nueva versión...", null));
        DistributionCommit commit = await transaction.PrepareAsync(
            plan,
            plan.FilesToSynchronize.Where(z => !z.CloudFlare).ToArray(),
            plan.FilesToSynchronize.Where(z => z.CloudFlare).ToArray(),
            cancellationToken);

        progress?.Report(new DistributionProgress(DistributionStage.Switching, "Activando nueva versión...", null));
        await transaction.CommitAsync(commit);

        progress?.Report(new DistributionProgress(DistributionStage.Cleanup, "Limpiando versiones antiguas...", null));
        // State is written only after the commit. From here on the release counts as installed,
        // and cleanup errors below are caught so the result still reports success.
        await stateStore.SaveAsync(localState with
        {
            InstalledRelease = manifest.Manifest.Release,
            LastSuccessfulUpdate = DateTimeOffset.UtcNow,
            LastError = null
        });
        CleanupService cleanup = new(_layout);
        DistributionResult? finalResult;

        try
        {
            await cleanup.CleanupAsync();
            // El exe.pid puede seguir bloqueado ms de lo previsto por el cliente de MU;
            // un fallo residual de limpieza no invalida una release ya activada correctamente.
            await cleanup.CleanupFilesAsync(new[] { CleanupService.ExePidFileName }, cancellationToken);
            finalResult = new DistributionResult(true, manifest.Manifest.Release, Array.Empty<string>());
        }
        catch (Exception cleanupError)
        {
            // Success stays true. The cleanup error message goes into the list with a "cleanup: "
            // prefix, and a note says cleanup is pending.
            finalResult = new DistributionResult(
                true,
                manifest.Manifest.Release,
                new[] { "cleanup: " + cleanupError.Message },
                "La release se activó correctamente, pero la limpieza quedó pendiente.");
        }

        progress?.Report(new DistributionProgress(DistributionStage.Completed, "Actualización completada.", null, 100));
        return finalResult;
}

    private static void EnsureLauncherCompatibility(string minimumVersion)
    {
        if (!Version.TryParse(minimumVersion, out Version? minimum))
        {
            throw new DistributionException("El manifest contiene una versión mínima de launcher inválida.");
        }

        Version current = typeof(LauncherDistributionService).Assembly.GetName().Version ?? new Version(0, 0);
        if (current < minimum)
        {
            throw new DistributionException($"La release requiere launcher {minimum} o posterior.");
        }
    }
}
