/*
 * Prepares a launcher self-update and supports its maintenance step. PrepareAsync compares the
 * Managed launcher files in an authenticated manifest with Launcher/current by size and SHA-256.
 * When any differ, it builds a fresh stage under a unique staging transaction directory: unchanged
 * files and preserved local settings are copied from current, and changed files are downloaded in
 * parallel. It then verifies the whole stage before returning a plan. MaintenanceHelperStager
 * copies the helper's directory tree out of current, and ManifestCache stores and reloads the last
 * authenticated manifest bytes and signature under the state directory.
 */
using System.Security.Cryptography;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

public sealed class LauncherUpdatePreparer
{
    /// <summary>
    /// Copied into the stage only when current holds the file and the manifest's managed launcher
    /// files do not list it.
    /// </summary>
    private static readonly string[] PreservedLocalFiles = ["launcher.settings.local.json"];
    /// <summary>
    /// Upper bound on concurrent downloads passed to Parallel.ForEachAsync as
    /// MaxDegreeOfParallelism.
    /// </summary>
    internal const int MaxParallelDownloads = 6;

    private readonly InstallationLayout _layout;
    private readonly IArtifactDownloader _downloader;

    public LauncherUpdatePreparer(InstallationLayout layout, IArtifactDownloader downloader)
    {
        _layout = layout;
        _downloader = downloader;
    }

    /// <summary>
    /// Returns null when there are no managed launcher files or all of them already match.
    /// Otherwise it returns a plan for a fully verified stage. Progress phases are reported in
    /// order: CheckingLauncher, PreparingLauncher, DownloadingLauncher and VerifyingLauncher.
    /// </summary>
    public async Task<LauncherUpdatePlan?> PrepareAsync(
        AuthenticatedManifest authenticated,
        IProgress<DistributionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Only launcher files marked Managed take part; an empty set means there is no
        // launcher update to prepare.
        var files = authenticated.Manifest.Files.Where(static file =>
            file.Policy == ReleaseFilePolicy.Managed &&
            file.Target == ReleaseTarget.Launcher).ToArray();
        if (files.Length == 0) return null;
        var changed = new List<ReleaseFile>();
        progress?.Report(new DistributionProgress(
            DistributionProgressPhase.CheckingLauncher, null, 0, files.Length, 0, 0));
        // A file counts as changed when it is missing from current, has a different size or has a
        // different hash. Progress reports index + 1 of files.Length after each check.
        for (var index = 0; index < files.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = files[index];
            if (!await MatchesAsync(
                    SafePath.ResolveUnderRoot(_layout.LauncherCurrent, file.Path),
                    file,
                    cancellationToken))
                changed.Add(file);
            progress?.Report(new DistributionProgress(
                DistributionProgressPhase.CheckingLauncher, file.Path, index + 1, files.Length, 0, 0));
        }

        // An equal manifest must never rewrite the running helper or create a cleanup process.
        if (changed.Count == 0) return null;

        // The release id, process id and a new GUID make each preparation's directory distinct, so
        // repeated or concurrent runs do not share a stage.
        var transactionDirectory = SafePath.ResolveUnderRoot(
            _layout.Staging, $"launcher-{authenticated.Manifest.ReleaseId}-{Environment.ProcessId}-{Guid.NewGuid():N}");
        var downloads = SafePath.ResolveUnderRoot(transactionDirectory, "downloads");
        var stage = SafePath.ResolveUnderRoot(transactionDirectory, "launcher");
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);
        // Any failure, including cancellation or a mismatch, deletes the whole transaction
        // directory and rethrows, so no partial stage is left behind.
        try
        {
            // Both sets ignore case, so manifest paths differing only by case count as the same
            // file when deriving unchanged files and excluding preserved ones.
            var changedPaths = changed.Select(static file => file.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var manifestPaths = files.Select(static file => file.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var unchanged = files.Where(file => !changedPaths.Contains(file.Path)).ToArray();
            var preservedPaths = PreservedLocalFiles
                .Where(path => !manifestPaths.Contains(path) &&
                    File.Exists(SafePath.ResolveUnderRoot(_layout.LauncherCurrent, path)))
                .ToArray();
            // With 10 managed files, 3 changed, and the settings file present in current but not
            // in the manifest, the total is 7 + 1 = 8 copies.
            var materializeTotal = unchanged.Length + preservedPaths.Length;
            var materialized = 0;
            progress?.Report(new DistributionProgress(
                DistributionProgressPhase.PreparingLauncher, null, 0, materializeTotal, 0, 0));
            foreach (var file in unchanged)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CopyFile(_layout.LauncherCurrent, stage, file.Path);
                progress?.Report(new DistributionProgress(
                    DistributionProgressPhase.PreparingLauncher, file.Path, ++materialized, materializeTotal, 0, 0));
            }

            // Durable user customisations must survive self-maintenance, even when absent from
            // the signed manifest.
            foreach (var path in preservedPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CopyFile(_layout.LauncherCurrent, stage, path);
                progress?.Report(new DistributionProgress(
                    DistributionProgressPhase.PreparingLauncher, path, ++materialized, materializeTotal, 0, 0));
            }

            // Download into the transaction's download directory, then copy verified files into the stage.
            var totalDownloadBytes = changed.Sum(static file => file.Size);
            var completedFiles = 0;
            var completedBytes = 0L;
            // completedBytes, completedFiles and each file's reportedForFile are updated from
            // concurrent download callbacks. Taking this lock keeps totals and reports consistent.
            var progressSync = new object();
            progress?.Report(new DistributionProgress(
                DistributionProgressPhase.DownloadingLauncher,
                null, 0, changed.Count, 0, totalDownloadBytes));
            var options = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = MaxParallelDownloads
            };
            // Downloads run up to MaxParallelDownloads at once. An exception from any file, or
            // cancellation, ends the loop and reaches the catch below.
            await Parallel.ForEachAsync(changed, options, async (file, token) =>
            {
                var destination = SafePath.ResolveUnderRoot(stage, file.Path);
                var download = SafePath.ResolveUnderRoot(downloads, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // A leftover partial file resumes from its current length; the downloads directory
                // is removed once the stage is verified, and the whole transaction on failure.
                var resume = File.Exists(download) ? new FileInfo(download).Length : 0L;
                if (resume >= file.Size)
                {
                    // A complete or oversized partial download cannot be resumed; re-fetch and verify it.
                    File.Delete(download);
                    resume = 0;
                }
                // Last byte count reported for this file. The callback adds only the difference:
                // reports of 300 then 700 add 300 and then 400 to completedBytes.
                var reportedForFile = 0L;
                await _downloader.DownloadAsync(
                    file.ArtifactUrl, download, resume,
                    currentFileBytes =>
                    {
                        lock (progressSync)
                        {
                            completedBytes += currentFileBytes - reportedForFile;
                            reportedForFile = currentFileBytes;
                            progress?.Report(new DistributionProgress(
                                DistributionProgressPhase.DownloadingLauncher,
                                file.Path, completedFiles, changed.Count,
                                completedBytes, totalDownloadBytes));
                        }
                    }, token);
                // Each download is checked against the manifest before it reaches the stage, so a
                // bad artifact aborts the preparation.
                if (!await MatchesAsync(download, file, token))
                    throw new DistributionException(
                        $"El launcher descargado no coincide con el manifest: {file.Path}");
                File.Copy(download, destination, true);
                lock (progressSync)
                {
                    // Tops the running total up to the file's declared size: if callbacks reported
                    // 900 of a 1000-byte file, 100 is added here. completedBytes can therefore end
                    // at totalDownloadBytes.
                    completedBytes += file.Size - reportedForFile;
                    completedFiles++;
                    progress?.Report(new DistributionProgress(
                        DistributionProgressPhase.DownloadingLauncher,
                        file.Path, completedFiles, changed.Count,
                        completedBytes, totalDownloadBytes));
                }
            });

            // Verify the complete prepared tree before the detached process can touch Launcher/current.
            var verifyTotal = files.Sum(static file => file.Size);
            long verifiedBytes = 0;
            progress?.Report(new DistributionProgress(
                DistributionProgressPhase.VerifyingLauncher, null, 0, files.Length, 0, verifyTotal));
            // Checks every manifest file in the stage, not only downloaded ones, so a failed copy
            // of an unchanged file is caught too.
            for (var index = 0; index < files.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = files[index];
                if (!await MatchesAsync(
                        SafePath.ResolveUnderRoot(stage, file.Path),
                        file,
                        cancellationToken))
                {
                    throw new DistributionException(
                        $"El launcher preparado no coincide con el manifest: {file.Path}");
                }
                verifiedBytes += file.Size;
                progress?.Report(new DistributionProgress(
                    DistributionProgressPhase.VerifyingLauncher, file.Path,
                    index + 1, files.Length, verifiedBytes, verifyTotal));
            }
        }
        catch
        {
            if (Directory.Exists(transactionDirectory)) Directory.Delete(transactionDirectory, true);
            throw;
        }
        // Reached only on success. The downloads are no longer needed, while the stage stays in
        // place for the returned plan.
        Directory.Delete(downloads, true);
        return new LauncherUpdatePlan(stage, _layout.Root);
    }

    /// <summary>
    /// Resolves the path under both roots, creates missing parent directories and overwrites any
    /// existing destination file.
    /// </summary>
    private static void CopyFile(string sourceRoot, string destinationRoot, string path)
    {
        var source = SafePath.ResolveUnderRoot(sourceRoot, path);
        var destination = SafePath.ResolveUnderRoot(destinationRoot, path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, true);
    }

    /// <summary>
    /// A missing file or a size mismatch returns false without hashing. Otherwise the file is
    /// hashed asynchronously, and the uppercase hex from ToHexString is compared with the manifest
    /// hash ignoring case.
    /// </summary>
    private static async Task<bool> MatchesAsync(
        string path,
        ReleaseFile file,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return string.Equals(
            Convert.ToHexString(hash), file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

public static class MaintenanceHelperStager
{
    private const string HelperPrefix = "BraviVan.Launcher.Maintenance.";

    /// <summary>
    /// Walks the source tree iteratively with a stack into a new GUID-named directory under
    /// staging, and returns the path of the copied executable. On a failure it throws, the partial
    /// copy is deleted first.
    /// </summary>
    public static string Stage(string sourceDirectory, string installationRoot)
    {
        // The helper is inside Launcher/current, which must be replaceable, so an isolated
        // copy is created in staging.
        var layout = new InstallationLayout(installationRoot);
        var directory = SafePath.ResolveUnderRoot(
            layout.Staging, $"maintenance-helper-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        var directories = new Stack<string>();
        directories.Push(sourceDirectory);
        while (directories.Count > 0)
        {
            foreach (var source in Directory.EnumerateFileSystemEntries(directories.Pop()))
            {
                var attributes = File.GetAttributes(source);
                // The check happens before anything is copied from that entry, so a linked
                // directory is never followed into the copy.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    Directory.Delete(directory, true);
                    throw new DistributionException(
                        "Launcher/current contiene un reparse point y el helper no puede prepararse de forma segura.");
                }
                var relative = Path.GetRelativePath(sourceDirectory, source);
                var destination = SafePath.ResolveUnderRoot(directory, relative);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    Directory.CreateDirectory(destination);
                    directories.Push(source);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Overwrite is off because the destination directory was just created empty.
                    File.Copy(source, destination, false);
                }
            }
        }

        // The executable, assembly and runtime config must all be present in the copy; otherwise
        // it is deleted and staging fails.
        var executable = SafePath.ResolveUnderRoot(directory, HelperPrefix + "exe");
        var assembly = SafePath.ResolveUnderRoot(directory, HelperPrefix + "dll");
        var runtimeConfig = SafePath.ResolveUnderRoot(directory, HelperPrefix + "runtimeconfig.json");
        if (!File.Exists(executable) || !File.Exists(assembly) || !File.Exists(runtimeConfig))
        {
            Directory.Delete(directory, true);
            throw new DistributionException(
                "Falta el helper verificado para actualizar el launcher.");
        }
        return executable;
    }
}

public sealed class ManifestCache
{
    private readonly InstallationLayout _layout;
    private readonly IManifestAuthenticator _authenticator;

    public ManifestCache(InstallationLayout layout, IManifestAuthenticator authenticator)
    {
        _layout = layout;
        _authenticator = authenticator;
    }

    /// <summary>
    /// Writes the manifest's exact bytes unchanged, and the signature as JSON, so Load can
    /// authenticate the same bytes again.
    /// </summary>
    public void Save(AuthenticatedManifest authenticated)
    {
        Directory.CreateDirectory(_layout.State);
        var manifest = SafePath.ResolveUnderRoot(_layout.State, "last-authentic-manifest.json");
        var signature = SafePath.ResolveUnderRoot(
            _layout.State, "last-authentic-manifest.signature.json");
        // Both files are written to temporaries first and then moved over the old ones, so a crash
        // mid-write leaves the earlier complete file instead of a truncated one. A crash between
        // the two moves leaves the new signature as a temporary, which Load moves into place.
        File.WriteAllBytes(manifest + ".tmp", authenticated.ExactBytes);
        File.WriteAllText(signature + ".tmp", System.Text.Json.JsonSerializer.Serialize(authenticated.Signature));
        File.Move(manifest + ".tmp", manifest, true);
        File.Move(signature + ".tmp", signature, true);
    }

    /// <summary>
    /// Re-authenticates the stored bytes on every load instead of trusting the cached files. When
    /// either file is missing, it throws a message asking the user to reconnect.
    /// </summary>
    public AuthenticatedManifest Load()
    {
        var manifest = SafePath.ResolveUnderRoot(_layout.State, "last-authentic-manifest.json");
        var signature = SafePath.ResolveUnderRoot(
            _layout.State, "last-authentic-manifest.signature.json");
        // A signature temporary without a manifest temporary means the manifest was already moved.
        if (File.Exists(signature + ".tmp") && !File.Exists(manifest + ".tmp"))
            File.Move(signature + ".tmp", signature, true);
        if (!File.Exists(manifest) || !File.Exists(signature))
        {
            throw new DistributionException(
                "No hay un manifiesto auténtico guardado y el canal no está disponible. Conectate a Internet y volvé a intentar.");
        }
        try
        {
            // Only IOException is wrapped. Exceptions thrown by the authenticator itself propagate
            // unchanged.
            return _authenticator.Authenticate(File.ReadAllBytes(manifest), File.ReadAllBytes(signature));
        }
        catch (IOException exception)
        {
            throw new DistributionException(
                "No pudimos leer el manifiesto auténtico guardado. Volvé a intentar con conexión a Internet.",
                exception);
        }
    }
}
