/*
 * Immutable records describing when and whether play opens, plus a result that pairs a possibly
 * null configuration with its freshness and retrieval time.
 */
namespace BraviVan.Launcher.Application;

public sealed record LauncherOpeningConfiguration(
    DateTimeOffset GeneratedAt,
    DateTimeOffset PlayOpensAt,
    bool PlayAllowed,
    string PreOpenMessage,
    LauncherBackgroundConfiguration Background,
    DateTimeOffset Revision);

/// <summary>
/// Configuration may be null, while Freshness and RetrievedAt are always present.
/// </summary>
public sealed record LauncherOpeningConfigurationResult(
    LauncherOpeningConfiguration? Configuration,
    LauncherConfigurationFreshness Freshness,
    DateTimeOffset RetrievedAt);
