/*
 * Groups a signature's schema version, key id, algorithm name and signature text.
 */
namespace BraviVan.Launcher.Domain;

public sealed record ManifestSignature(
    int SchemaVersion,
    string KeyId,
    string Algorithm,
    string Signature);
