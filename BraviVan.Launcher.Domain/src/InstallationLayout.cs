/*
 * Derives the launcher's folder paths beneath one absolute root and builds release and operation
 * subfolders from identifiers that must first pass as a single safe path segment.
 */
namespace BraviVan.Launcher.Domain;

public sealed class InstallationLayout
{
    public InstallationLayout(string root)
    {
        // Resolved once so every derived path is absolute even when given a relative root.
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }
    public string LauncherCurrent => UnderRoot("Launcher", "current");
    public string LauncherPrevious => UnderRoot("Launcher", "previous");
    public string ClientCurrent => UnderRoot("Client", "current");
    public string ClientRollback => UnderRoot("Client", "rollback");
    public string Staging => UnderRoot("Staging");
    public string State => UnderRoot("State");
    public string Logs => UnderRoot("Logs");

    public string RollbackRelease(string releaseId) => UnderRoot("Client", "rollback", ValidateSegment(releaseId));
    public string OperationStaging(string operationId) => UnderRoot("Staging", ValidateSegment(operationId));

    private string UnderRoot(params string[] parts)
    {
        return Path.Combine([Root, .. parts]);
    }

    private static string ValidateSegment(string value)
    {
        // Rejects '.', '..' and separator characters so an identifier cannot leave its parent
        // folder; for example '../x' fails on '/'.
        if (string.IsNullOrWhiteSpace(value) || value is "." or ".." || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new DistributionException("El identificador contiene caracteres no permitidos.", null);
        }

        return value;
    }
}
