using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVan.Launcher.Application;

/// <summary>Serializes all management operations affecting one installation root.</summary>
public interface IInstallationOperationLock
{
    /// <summary>Acquires or waits for the installation lock.</summary>
    Task<IDisposable> AcquireAsync(string installationRoot, CancellationToken cancellationToken);

    /// <summary>Makes one attempt and returns null while another holder has the lock.</summary>
    Task<IDisposable?> TryAcquireAsync(string installationRoot, CancellationToken cancellationToken);
}
