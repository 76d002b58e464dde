/*
 * Immutable records hold public launcher content: news items and an optional server status,
 * bundled with a freshness value and retrieval time.
 */
namespace BraviVan.Launcher.Infrastructure;

public sealed record LauncherNewsContent(
    string Title,
    string Summary,
    string Category,
    Uri ImageUrl,
    string ImageAlt,
    Uri Url,
    DateTimeOffset PublishedAt);

/// <summary>
/// Player count and observation time are nullable, so a status can lack either.
/// </summary>
public sealed record LauncherServerContent(
    string State,
    bool GameEngineAvailable,
    int? OnlinePlayers,
    string Freshness,
    DateTimeOffset? ObservedAt,
    string Message);

public sealed record PublicLauncherContent(
    IReadOnlyList<LauncherNewsContent> News,
    LauncherServerContent? Server,
    PublicContentFreshness Freshness,
    DateTimeOffset RetrievedAt);
