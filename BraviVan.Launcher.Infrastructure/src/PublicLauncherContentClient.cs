using System.Text.Json;
using BraviVan.Launcher.Application;

namespace BraviVan.Launcher.Infrastructure;

/// <summary>
/// Reads news and server status from the public portal, falling back to the last good answer.
/// </summary>
public sealed class PublicLauncherContentClient
{
    private readonly HttpClient _httpClient;
    private readonly Uri _contentUrl;
    private readonly ILauncherLog _log;
    private PublicLauncherContent? _lastGood;

    public PublicLauncherContentClient(HttpClient httpClient, Uri publicApiBaseUrl, ILauncherLog log)
    {
        _httpClient = httpClient;
        _contentUrl = PublicApi.Endpoint(publicApiBaseUrl, "launcher/content");
        _log = log;
    }

    /// <summary>
    /// Only the caller's cancellation escapes; any other failure returns the last good content as
    /// Cached, or Unavailable when there is none.
    /// </summary>
    public async Task<PublicLauncherContent> GetAsync(CancellationToken cancellationToken)
    {
        try
        {
            var document = await PublicApi.GetJsonAsync<ContentDocument>(_httpClient, _contentUrl, cancellationToken);
            _lastGood = new PublicLauncherContent(
                document.News ?? [], document.Server, PublicContentFreshness.Current, DateTimeOffset.UtcNow);
            return _lastGood;
        }
        catch (Exception error) when (!cancellationToken.IsCancellationRequested)
        {
            _log.Error("public_content_failed", "No se pudo leer el contenido público del launcher.", error);
            return _lastGood is null
                ? new PublicLauncherContent([], null, PublicContentFreshness.Unavailable, DateTimeOffset.UtcNow)
                : _lastGood with { Freshness = PublicContentFreshness.Cached };
        }
    }

    private sealed record ContentDocument(IReadOnlyList<LauncherNewsContent>? News, LauncherServerContent? Server);
}

internal static class PublicApi
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>The path is appended to the base URL's own path, not to its host.</summary>
    public static Uri Endpoint(Uri baseUrl, string path) =>
        new(new Uri(baseUrl.AbsoluteUri.TrimEnd('/') + "/"), path);

    public static async Task<T> GetJsonAsync<T>(HttpClient httpClient, Uri url, CancellationToken cancellationToken)
    {
        using var response = await httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken)
            ?? throw new JsonException("El portal devolvió un documento vacío.");
    }
}
