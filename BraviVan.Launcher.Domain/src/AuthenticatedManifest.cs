/*
 * Holds a parsed release manifest, its signature, and the exact raw bytes.
 */
namespace BraviVan.Launcher.Domain;

public sealed record AuthenticatedManifest(
    byte[] ExactBytes,
    ReleaseManifest Manifest,
    ManifestSignature Signature);
