using System.Net;
using System.Net.Http.Headers;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

public sealed class HttpArtifactDownloader : IArtifactDownloader
{
    private const int BufferSize = 128 * 1024;
    private static readonly TimeSpan DefaultNoProgressTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _httpClient;
    private readonly TimeSpan _noProgressTimeout;

    public HttpArtifactDownloader(HttpClient httpClient, TimeSpan? noProgressTimeout = null)
    {
        _httpClient = httpClient;
        _noProgressTimeout = noProgressTimeout ?? DefaultNoProgressTimeout;
        if (_noProgressTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(noProgressTimeout));
    }

    /// <summary>
    /// existingLength is the byte count already at destination. When it is positive, only the rest
    /// is requested.
    /// </summary>
    public async Task DownloadAsync(Uri source, string destination, long existingLength,
        Action<long>? reportBytes, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, source);
        if (existingLength > 0) request.Headers.Range = new RangeHeaderValue(existingLength, null);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // A server that ignores Range answers 200 with the full body. Restarting from zero keeps
        // that body from being appended after the existing prefix.
        if (existingLength > 0 && response.StatusCode != HttpStatusCode.PartialContent) existingLength = 0;
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        await using var sourceStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Create truncates any partial file when the download starts over.
        await using var destinationStream = new FileStream(destination,
            existingLength > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
            BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var transferred = existingLength;
        // Progress begins at the resumed offset, not at zero.
        reportBytes?.Invoke(transferred);
        var buffer = new byte[BufferSize];
        while (true)
        {
            // A new timer per read, so the limit bounds the gap between chunks, not the total
            // time. With 30 s, a slow but steady download never trips it.
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            readTimeout.CancelAfter(_noProgressTimeout);
            int read;
            try
            {
                read = await sourceStream.ReadAsync(buffer, readTimeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new DistributionException(
                    "La descarga no recibió datos dentro del tiempo esperado. Verificá tu conexión y volvé a intentar.");
            }

            if (read == 0) break;
            await destinationStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            transferred += read;
            reportBytes?.Invoke(transferred);
        }
        await destinationStream.FlushAsync(cancellationToken);
    }
}
