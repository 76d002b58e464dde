using System;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Application;

/// <summary>Verifies a detached signature over exact manifest bytes before reading artifacts.</summary>
public interface IManifestAuthenticator
{
    /// <summary>Returns an authenticated manifest or throws <see cref="DistributionException" />.</summary>
    AuthenticatedManifest Authenticate(ReadOnlyMemory<byte> manifestBytes, ReadOnlyMemory<byte> signatureBytes);
}
