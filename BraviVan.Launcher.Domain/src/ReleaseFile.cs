namespace BraviVan.Launcher.Domain;

/// <summary>
/// One manifest entry; the member names are the manifest's JSON names. ArtifactUrl is nullable, so
/// a file that is not downloaded may omit it.
/// </summary>
public sealed record ReleaseFile(
    string Path,
    long Size,
    string Sha256,
    ReleaseFilePolicy Policy,
    ReleaseTarget Target,
    Uri? ArtifactUrl);

/// <summary>
/// The executable the manifest allows to start, relative to the client root, and its arguments.
/// </summary>
public sealed record LaunchContract(
    string Executable,
    IReadOnlyList<string> Arguments);
