using System.IO;
using BraviVan.Launcher.Application;

namespace BraviVan.Launcher.Infrastructure;

public sealed class SystemDiskSpaceProbe : IDiskSpaceProbe
{
    public long GetAvailableBytes(string path)
    {
        // Measured at the volume root, so the path itself need not exist yet.
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        return new DriveInfo(root!).AvailableFreeSpace;
    }
}
