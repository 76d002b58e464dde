using System;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Application;

/// <summary>Verifies an embedded Ed25519 signature over exact manifest bytes before reading artifacts.</summary>
public interface IManifestAuthenticator
{
    /// <summary>Returns an authenticated manifest or throws <see cref="ManifestAuthenticationException" />.</summary>
    AuthenticatedManifest Authenticate(ReadOnlyMemory<byte> manifestBytes, ReadOnlyMemory<byte> signatureBytes);
}
