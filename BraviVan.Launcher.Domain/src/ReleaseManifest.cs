/*
 * Describes one release: its identity, channel, version requirements, launch contract and file
 * list.
 */
namespace BraviVan.Launcher.Domain;

/// <summary>
/// RollbackReleaseId is the only member that may be null; Files is exposed read-only.
/// </summary>
public sealed record ReleaseManifest(
    int SchemaVersion,
    string ReleaseId,
    string Channel,
    DateTimeOffset PublishedAt,
    string MinimumLauncherVersion,
    string MinimumClientVersion,
    string TargetClientVersion,
    string? RollbackReleaseId,
    LaunchContract Launch,
    IReadOnlyList<ReleaseFile> Files);
