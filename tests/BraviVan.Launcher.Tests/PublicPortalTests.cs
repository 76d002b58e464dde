/*
 * Tests the public portal clients. They fetch news and server status, and the launcher opening
 * configuration, over HTTP through a RouteHandler. After a bad answer they fall back on what they
 * last fetched, and they download a background image only when its content type and length match
 * what was declared. The last test checks how LauncherAccessSchedule turns an opening
 * configuration into a remaining wait.
 */
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Infrastructure;

namespace BraviVan.Launcher.Tests;

public sealed class PublicPortalTests : IDisposable
{
    private const string ContentUrl = "https://portal.test/api/launcher/content";
    private const string ConfigurationUrl = "https://portal.test/api/launcher/configuration";
    private const string BackgroundUrl = "https://portal.test/background.png";
    /// <summary>
    /// Both clients are given this base; the endpoints under it are served at the full URLs above.
    /// </summary>
    private static readonly Uri BaseUrl = new("https://portal.test/api");

    private readonly TempDirectory _temp = new();
    /// <summary>
    /// Starts with no routes, so every request gets 404 until a test calls Set.
    /// </summary>
    private readonly RouteHandler _handler = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task ContentIsCurrentThenCachedAndUnavailableWithoutAGoodAnswer()
    {
        var client = new PublicLauncherContentClient(new HttpClient(_handler), BaseUrl, Log());
        // With no route yet, the call sees a 404 and must report Unavailable, with no news and no
        // server, instead of throwing.
        var unavailable = await client.GetAsync(default);
        _handler.Set(ContentUrl, """
            {"news":[{"title":"Apertura","summary":"Ya llega","category":"noticias","imageUrl":"https://portal.test/n.png",
              "imageAlt":"","url":"https://portal.test/n","publishedAt":"2026-12-01T00:00:00Z"}],
             "server":{"state":"online","gameEngineAvailable":true,"onlinePlayers":12,"freshness":"live",
              "observedAt":null,"message":"ok"}}
            """);
        var current = await client.GetAsync(default);
        // Malformed JSON after a good answer makes the client return the earlier content marked
        // Cached, keeping the original RetrievedAt.
        _handler.Set(ContentUrl, "{ no es json");
        var cached = await client.GetAsync(default);

        Assert.Equal((PublicContentFreshness.Unavailable, 0, null), (unavailable.Freshness, unavailable.News.Count, unavailable.Server));
        Assert.Equal((PublicContentFreshness.Current, "Apertura", 12), (current.Freshness, current.News[0].Title, current.Server!.OnlinePlayers));
        Assert.Equal((PublicContentFreshness.Cached, current.RetrievedAt, "Apertura"), (cached.Freshness, cached.RetrievedAt, cached.News[0].Title));
        // Cancellation is not turned into Unavailable; a cancelled token must throw.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.GetAsync(new CancellationToken(canceled: true)));
    }

    /// <summary>
    /// A failed fetch keeps the last configuration only if it allowed play, reported as CachedOpen;
    /// a closed one falls back to Unavailable with no configuration.
    /// </summary>
    [Theory]
    [InlineData(true, LauncherConfigurationFreshness.CachedOpen)]
    [InlineData(false, LauncherConfigurationFreshness.Unavailable)]
    public async Task OnlyAnOpenScheduleOutlivesAFailedFetch(bool playAllowed, LauncherConfigurationFreshness afterFailure)
    {
        var client = new PublicLauncherConfigurationClient(new HttpClient(_handler), BaseUrl, Log());
        var unavailable = await client.GetAsync(default);
        _handler.Set(ConfigurationUrl, $$"""
            {"generatedAt":"2026-12-13T10:00:00Z","playOpensAt":"2026-12-13T10:15:00Z","playAllowed":{{(playAllowed ? "true" : "false")}},
             "preOpenMessage":"Pronto","background":null,"revision":"2026-12-13T10:00:00Z"}
            """);
        var current = await client.GetAsync(default);
        // This answer lacks playOpensAt, preOpenMessage and revision, and the test expects the
        // client to treat it as a failed fetch.
        _handler.Set(ConfigurationUrl, """{"generatedAt":"2026-12-13T10:00:00Z","playAllowed":true}""");
        var failed = await client.GetAsync(default);

        Assert.Equal((LauncherConfigurationFreshness.Unavailable, null), (unavailable.Freshness, unavailable.Configuration));
        Assert.Equal((LauncherConfigurationFreshness.Current, playAllowed), (current.Freshness, current.Configuration!.PlayAllowed));
        Assert.Equal(afterFailure, failed.Freshness);
        Assert.Equal(playAllowed ? current.Configuration : null, failed.Configuration);
    }

    [Fact]
    public async Task BackgroundMustHaveItsTypeAndSize()
    {
        var client = new PublicLauncherConfigurationClient(new HttpClient(_handler), BaseUrl, Log());
        // Declares image/png, and the served body must be exactly the four bytes of abcd.
        var background = new LauncherBackgroundConfiguration(new Uri(BackgroundUrl), "image/png", 4, 2, 1);
        _handler.Set(BackgroundUrl, "abcd", "image/png");
        Assert.Equal("abcd"u8.ToArray(), await client.DownloadBackgroundAsync(background, default));

        // A wrong type, a body one byte short and a body one byte over are each rejected with
        // InvalidDataException.
        foreach (var (contentType, body) in new[] { ("image/jpeg", "abcd"), ("image/png", "abc"), ("image/png", "abcde") })
        {
            _handler.Set(BackgroundUrl, body, contentType);
            await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadBackgroundAsync(background, default));
        }

        // A background with no URL is rejected the same way.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadBackgroundAsync(background with { Url = null }, default));
    }

    /// <summary>
    /// With zero elapsed, the wait is the span from generatedAt to playOpensAt, never below zero,
    /// and zero when play is already allowed. For example, opening 15 minutes after generation
    /// leaves 15 minutes, and opening 5 minutes before leaves 0. Passing the expected wait as the
    /// argument must report the schedule open.
    /// </summary>
    [Theory]
    [InlineData(15, false, 15)]
    [InlineData(-5, false, 0)]
    [InlineData(15, true, 0)]
    public void ScheduleWaitsFromGeneratedAtToPlayOpensAt(int opensAfterMinutes, bool playAllowed, int expectedMinutes)
    {
        var generatedAt = DateTimeOffset.Parse("2026-12-13T10:00:00Z");
        var schedule = new LauncherAccessSchedule(new LauncherOpeningConfiguration(generatedAt,
            generatedAt.AddMinutes(opensAfterMinutes), playAllowed, "", null!, generatedAt));

        Assert.Equal(TimeSpan.FromMinutes(expectedMinutes), schedule.Remaining(TimeSpan.Zero));
        Assert.Equal(expectedMinutes == 0, schedule.IsOpen(TimeSpan.Zero));
        Assert.True(schedule.IsOpen(TimeSpan.FromMinutes(expectedMinutes)));
    }

    /// <summary>
    /// Each client logs into the test's temporary folder.
    /// </summary>
    private LocalFileLauncherLog Log() => new(_temp.Path);
}
