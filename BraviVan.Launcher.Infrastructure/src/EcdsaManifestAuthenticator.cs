using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

/// <summary>
/// Verifies a detached ECDSA signature over the exact manifest bytes before parsing them. Every
/// rejection surfaces as DistributionException.
/// </summary>
public sealed class EcdsaManifestAuthenticator : IManifestAuthenticator
{
    private const string RequiredAlgorithm = "ECDSA_P256_SHA256";

    /// <summary>
    /// Shared by the signature and the manifest: property names must match exactly, and any unknown
    /// member makes deserialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private readonly IReadOnlyDictionary<string, byte[]> _subjectPublicKeyInfoById;
    private readonly string _expectedChannel;

    public EcdsaManifestAuthenticator(IReadOnlyDictionary<string, byte[]> subjectPublicKeyInfoById,
        string expectedChannel = "alpha")
    {
        _subjectPublicKeyInfoById = subjectPublicKeyInfoById;
        _expectedChannel = expectedChannel;
    }

    public AuthenticatedManifest Authenticate(ReadOnlyMemory<byte> manifestBytes, ReadOnlyMemory<byte> signatureBytes)
    {
        ManifestSignature signature;
        try
        {
            signature = JsonSerializer.Deserialize<ManifestSignature>(signatureBytes.Span, JsonOptions)
                        ?? throw new DistributionException("La firma detached está vacía.");
        }
        catch (JsonException exception)
        {
            throw new DistributionException("La firma detached no cumple el contrato.", exception);
        }

        // Only schema 1 with this one algorithm passes. The ordinal comparison also rejects case
        // variants.
        if (signature.SchemaVersion != 1 ||
            !string.Equals(signature.Algorithm, RequiredAlgorithm, StringComparison.Ordinal))
            throw new DistributionException("La versión o algoritmo de firma no está permitido.");
        // The signature names its key. An unknown id is rejected, never tried against the other
        // known keys.
        if (!_subjectPublicKeyInfoById.TryGetValue(signature.KeyId, out var publicKey))
            throw new DistributionException("El keyId del manifest no es conocido.");

        byte[] signatureValue;
        try
        {
            signatureValue = Convert.FromBase64String(signature.Signature);
        }
        catch (FormatException exception)
        {
            throw new DistributionException("La firma no contiene Base64 válido.", exception);
        }

        bool verified;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // Expects a DER-encoded (r, s) sequence. A raw concatenated r||s signature fails
            // verification.
            verified = ecdsa.VerifyData(manifestBytes.Span, signatureValue, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException exception)
        {
            throw new DistributionException("La clave pública o firma del manifest no es válida.", exception);
        }

        if (!verified) throw new DistributionException("La firma del manifest no es válida.");

        // Parsing happens only after verification succeeds, so unverified bytes never reach the
        // deserializer.
        ReleaseManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(manifestBytes.Span, JsonOptions)
                       ?? throw new DistributionException("El manifest autenticado está vacío.");
        }
        catch (JsonException exception)
        {
            throw new DistributionException("El manifest autenticado no cumple el contrato.", exception);
        }

        ManifestValidator.Validate(manifest, _expectedChannel);
        // ToArray copies the bytes, so the result does not share the caller's buffer.
        return new AuthenticatedManifest(manifestBytes.ToArray(), manifest, signature);
    }
}
