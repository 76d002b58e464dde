using System.Diagnostics;
using System.Text.Json;
using BraviVan.Launcher.Application;

namespace BraviVan.Launcher.Infrastructure;

/// <summary>
/// Reads the official opening schedule and the launcher background from the public portal.
/// </summary>
public sealed class PublicLauncherConfigurationClient
{
    /// <summary>How long after its fetch an open schedule may stand in for a failed one.</summary>
    private static readonly TimeSpan CachedOpenLifetime = TimeSpan.FromMinutes(5);

    private readonly HttpClient _httpClient;
    private readonly Uri _configurationUrl;
    private readonly ILauncherLog _log;
    private LauncherOpeningConfigurationResult? _lastGood;
    private long _lastGoodTimestamp;

    public PublicLauncherConfigurationClient(HttpClient httpClient, Uri publicApiBaseUrl, ILauncherLog log)
    {
        _httpClient = httpClient;
        _configurationUrl = PublicApi.Endpoint(publicApiBaseUrl, "launcher/configuration");
        _log = log;
    }

    /// <summary>
    /// After a failed fetch only a recent answer that allowed play comes back, as CachedOpen; a
    /// closed or older one gives Unavailable, so a failure never opens play.
    /// </summary>
    public async Task<LauncherOpeningConfigurationResult> GetAsync(CancellationToken cancellationToken)
    {
        try
        {
            var configuration = await PublicApi.GetJsonAsync<LauncherOpeningConfiguration>(
                _httpClient, _configurationUrl, cancellationToken);
            if (configuration.GeneratedAt == default || configuration.PlayOpensAt == default)
                throw new JsonException("La configuración del launcher no tiene generatedAt o playOpensAt.");
            _lastGood = new LauncherOpeningConfigurationResult(
                configuration, LauncherConfigurationFreshness.Current, DateTimeOffset.UtcNow);
            _lastGoodTimestamp = Stopwatch.GetTimestamp();
            return _lastGood;
        }
        catch (Exception error) when (!cancellationToken.IsCancellationRequested)
        {
            _log.Error("launcher_configuration_failed", "No se pudo leer la configuración pública del launcher.", error);
            return _lastGood is { Configuration.PlayAllowed: true } &&
                Stopwatch.GetElapsedTime(_lastGoodTimestamp) <= CachedOpenLifetime
                ? _lastGood with { Freshness = LauncherConfigurationFreshness.CachedOpen }
                : new LauncherOpeningConfigurationResult(
                    null, LauncherConfigurationFreshness.Unavailable, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Refuses a missing URL, another Content-Type than MimeType and a body other than ByteSize
    /// bytes, reading at most one byte past that size.
    /// </summary>
    public async Task<byte[]> DownloadBackgroundAsync(
        LauncherBackgroundConfiguration background,
        CancellationToken cancellationToken)
    {
        if (background.Url is null)
            throw new InvalidDataException("El background no tiene URL.");
        using var response = await _httpClient.GetAsync(
            background.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, background.MimeType,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El background no tiene el tipo configurado.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var bytes = new byte[background.ByteSize];
        var read = await stream.ReadAtLeastAsync(bytes, bytes.Length, throwOnEndOfStream: false, cancellationToken);
        if (read != bytes.Length || await stream.ReadAsync(new byte[1], cancellationToken) != 0)
            throw new InvalidDataException("El background no tiene el tamaño configurado.");
        return bytes;
    }
}
