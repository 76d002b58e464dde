using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Infrastructure;

/// <summary>
/// Manifest paths are relative; both / and \ separate their segments on every platform.
/// </summary>
public static class SafePath
{
    private static readonly char[] Separators = ['/', '\\'];

    public static void ValidateRelative(string path)
    {
        // A leading separator covers rooted and UNC paths, and a second-character colon a drive
        // prefix, whatever the current platform treats as rooted.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) ||
            path.IndexOfAny(Separators) == 0 || (path.Length >= 2 && path[1] == ':'))
            throw new DistributionException($"El path del manifest no es relativo: {path}");
        foreach (var segment in path.Split(Separators))
        {
            if (segment is "." or ".." || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new DistributionException($"El path del manifest contiene un segmento inválido: {path}");
        }
    }

    public static string ResolveUnderRoot(string root, string relative)
    {
        ValidateRelative(relative);
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('\\', '/')));
        var back = Path.GetRelativePath(fullRoot, fullPath);
        if (back is "." or ".." || back.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            Path.IsPathRooted(back))
            throw new DistributionException($"El path del manifest sale de su carpeta: {relative}");
        return fullPath;
    }
}
