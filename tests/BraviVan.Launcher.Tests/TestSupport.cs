/*
 * Shared fixtures for the launcher tests: a temporary folder removed on dispose, an HTTP handler
 * that answers fixed bodies by absolute URL, and a release channel that signs manifests with a new
 * P-256 key and serves them and their artifacts through that handler. It also provides in-memory
 * stores for the language and display-mode settings. Publish fills the handler's routes, so a
 * distribution service built by Service sees the newly published release on its next request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVan.Launcher.Application;
using BraviVan.Launcher.Domain;
using BraviVan.Launcher.Infrastructure;

namespace BraviVan.Launcher.Tests;

internal sealed class TempDirectory : IDisposable
{
    /// <summary>
    /// Each instance gets a new, unique folder under the system temp directory.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("bravivan-").FullName;

    /// <summary>
    /// Puts Path in front of the parts; System.IO.Path is written out in full because the Path
    /// property hides the type name.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    /// <summary>
    /// The recursive delete removes everything the tests wrote, logs included.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Answers HTTP requests from a table of absolute URLs, standing in for the network.</summary>
internal sealed class RouteHandler : HttpMessageHandler
{
    /// <summary>
    /// A request finds its route only when the key equals its AbsoluteUri exactly.
    /// </summary>
    public Dictionary<string, (byte[] Body, string ContentType)> Routes { get; } = new();
    /// <summary>
    /// When set, every request throws this exception instead of being answered.
    /// </summary>
    public Exception? Failure { get; set; }

    public void Set(string url, string body, string contentType = "application/json") =>
        Routes[url] = (Encoding.UTF8.GetBytes(body), contentType);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A cancelled token throws before any route lookup.
        cancellationToken.ThrowIfCancellationRequested();
        if (Failure is not null) throw Failure;
        if (!Routes.TryGetValue(request.RequestUri!.AbsoluteUri, out var route))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var content = new ByteArrayContent(route.Body);
        content.Headers.ContentType = new MediaTypeHeaderValue(route.ContentType);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
    }
}

/// <summary>A release channel signed with a fresh P-256 key, served through a RouteHandler.</summary>
internal sealed class ReleaseChannel
{
    public const string ManifestUrl = "https://channel.test/manifest.json";
    public const string SignatureUrl = "https://channel.test/manifest.signature.json";
    /// <summary>
    /// A new key per instance; PublicKeys exports its public half under the id k1.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public RouteHandler Handler { get; } = new();

    /// <summary>
    /// Builds a new dictionary on each access, holding the key as base64 SubjectPublicKeyInfo.
    /// </summary>
    public Dictionary<string, string> PublicKeys =>
        new() { ["k1"] = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()) };

    public LauncherDistributionService Service(string root) => new(
        new DistributionConfiguration(root, new Uri(ManifestUrl), new Uri(SignatureUrl), PublicKeys),
        new HttpClient(Handler), new LocalFileLauncherLog(System.IO.Path.Combine(root, "Logs")));

    /// <summary>Publishes a release whose files hold the given texts; artifacts are served by hash.</summary>
    public ReleaseManifest Publish(string releaseId, Dictionary<string, string> client,
        Dictionary<string, string>? launcher = null, string? rollbackReleaseId = null)
    {
        // Client files come first, then launcher files; each artifact is routed under a URL built
        // from its hash, so identical texts share one route.
        var files = client.Select(pair => Artifact(pair.Key, pair.Value, ReleaseTarget.Client))
            .Concat((launcher ?? []).Select(pair => Artifact(pair.Key, pair.Value, ReleaseTarget.Launcher)))
            .ToArray();
        // The other fields are the same for every release; only the release id, rollback id and
        // file list vary.
        var manifest = new ReleaseManifest(1, releaseId, "alpha", DateTimeOffset.Parse("2026-12-01T00:00:00Z"),
            "1.0", "1.0", "1.0", rollbackReleaseId, new LaunchContract("bin/game.exe", []), files);
        var (manifestBytes, signatureBytes) = Sign(manifest);
        // Replaces any earlier manifest and signature, so only the latest release is served, while
        // artifact routes from earlier releases stay in place.
        Handler.Routes[ManifestUrl] = (manifestBytes, "application/json");
        Handler.Routes[SignatureUrl] = (signatureBytes, "application/json");
        return manifest;
    }

    public (byte[] Manifest, byte[] Signature) Sign(ReleaseManifest manifest)
    {
        // The signature covers exactly these serialized bytes, and the same bytes are served, so
        // verification depends on the manifest bytes not changing.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        // A DER-encoded ECDSA signature over SHA-256, in base64, tagged with key id k1 and the
        // algorithm name.
        var signature = new ManifestSignature(1, "k1", "ECDSA_P256_SHA256",
            Convert.ToBase64String(_key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        return (bytes, JsonSerializer.SerializeToUtf8Bytes(signature));
    }

    /// <summary>
    /// Signs and verifies in memory without HTTP, decoding the base64 public keys into raw bytes
    /// for EcdsaManifestAuthenticator.
    /// </summary>
    public AuthenticatedManifest Authenticate(ReleaseManifest manifest)
    {
        var (bytes, signature) = Sign(manifest);
        return new EcdsaManifestAuthenticator(
            PublicKeys.ToDictionary(pair => pair.Key, pair => Convert.FromBase64String(pair.Value))).Authenticate(bytes, signature);
    }

    private ReleaseFile Artifact(string path, string text, ReleaseTarget target)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Uppercase hex, as Convert.ToHexString produces.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        var url = "https://cdn.test/" + hash;
        Handler.Routes[url] = (bytes, "application/octet-stream");
        // Every artifact is marked Managed and carries its UTF-8 byte length and hash.
        return new ReleaseFile(path, bytes.Length, hash, ReleaseFilePolicy.Managed, target, new Uri(url));
    }
}

internal sealed class MemoryLanguageStore : IGameLanguageStore
{
    /// <summary>
    /// Public setters let tests seed and inspect the stored values directly, without going through
    /// the service.
    /// </summary>
    public GameLanguage? Language { get; set; }
    public int? PolicyVersion { get; set; }
    public GameLanguage? ReadLanguage() => Language;
    public void WriteLanguage(GameLanguage language) => Language = language;
    public int? ReadPolicyVersion() => PolicyVersion;
    public void WritePolicyVersion(int version) => PolicyVersion = version;
}

internal sealed class MemoryDisplayModeStore : IGameDisplayModeStore
{
    /// <summary>
    /// Null means no mode has been saved yet.
    /// </summary>
    public GameDisplayMode? Mode { get; set; }
    public GameDisplayMode? Read() => Mode;
    public void Write(GameDisplayMode mode) => Mode = mode;
}
