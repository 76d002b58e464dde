using BraviVan.Launcher.Application;

namespace BraviVan.Launcher.Infrastructure;

public sealed class SystemNamedMutexFactory : INamedMutexFactory
{
    public IDisposable? TryCreate(string name)
    {
        var mutex = new Mutex(initiallyOwned: true, name, out var createdNew);
        if (createdNew)
            return new OwnedMutex(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>Disposing twice releases once, as the launch's cleanup paths may do.</summary>
    private sealed class OwnedMutex(Mutex mutex) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            try
            {
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Released from another thread than the owner: closing the last handle below
                // still frees the name.
            }

            mutex.Dispose();
        }
    }
}
