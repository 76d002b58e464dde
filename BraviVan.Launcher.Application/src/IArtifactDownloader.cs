using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVan.Launcher.Application;

/// <summary>Downloads one artifact, resuming an existing partial file when beneficial.</summary>
public interface IArtifactDownloader
{
    /// <summary>Writes decoded artifact bytes to the destination and reports cumulative progress.</summary>
    Task DownloadAsync(
        Uri source,
        string destination,
        long existingLength,
        Action<long> reportBytes,
        CancellationToken cancellationToken);
}
