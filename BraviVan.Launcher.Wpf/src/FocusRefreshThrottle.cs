/*
 * Limits an action to once per interval: under a lock, TryAcquire grants only when the given time
 * is at least the interval past the last granted time, then records it.
 */
using System;

namespace BraviVan.Launcher.Wpf;

internal sealed class FocusRefreshThrottle
{
    private readonly object _sync = new();
    private readonly TimeSpan _interval;
    private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;

    public FocusRefreshThrottle(TimeSpan interval)
    {
        _interval = interval;
    }

    public bool TryAcquire(DateTimeOffset now)
    {
        lock (_sync)
        {
            if (now - _lastRefresh < _interval)
                return false;
            _lastRefresh = now;
            return true;
        }
    }
}
