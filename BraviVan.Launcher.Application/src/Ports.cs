/*
 * Immutable records carry distribution progress counts, a release's download result with an
 * optional launcher update plan, and launcher background settings.
 */
namespace BraviVan.Launcher.Application;

/// <summary>
/// Every field but Phase has a default, so a report can carry only a phase.
/// </summary>
public sealed record DistributionProgress(
    DistributionProgressPhase Phase,
    string? Path = null,
    int CompletedFiles = 0,
    int TotalFiles = 0,
    long CompletedBytes = 0,
    long TotalBytes = 0);

public sealed record LauncherUpdatePlan(
    string StagedDirectory,
    string InstallationRoot);

public sealed record DistributionResult(
    string ReleaseId,
    int DownloadedFiles,
    int ReusedFiles,
    bool RolledBack,
    LauncherUpdatePlan? LauncherUpdate = null);

public sealed record LauncherBackgroundConfiguration(
    Uri? Url,
    string MimeType,
    long ByteSize,
    int Width,
    int Height);
