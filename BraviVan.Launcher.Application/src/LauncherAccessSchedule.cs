using System;

namespace BraviVan.Launcher.Application;

/// <summary>Converts signed wall-clock timestamps into a monotonic delay for this client.</summary>
public sealed class LauncherAccessSchedule
{
    /// <summary>
    /// Fixed once at construction from the signed timestamps and never recomputed from the wall
    /// clock, so later clock changes cannot shorten or lengthen the wait.
    /// </summary>
    private readonly TimeSpan _delayUntilOpen;

    /// <summary>Creates a schedule from a verified opening configuration.</summary>
    public LauncherAccessSchedule(LauncherOpeningConfiguration configuration)
    {
        Configuration = configuration;
        // Example: generated at 10:00 and opening at 10:15 gives a 15-minute delay measured from
        // when elapsed starts.
        _delayUntilOpen = configuration.PlayAllowed ? TimeSpan.Zero : configuration.PlayOpensAt - configuration.GeneratedAt;

        // The signed snapshot may already be older than its scheduled moment when the user opens
        // the launcher. Clamp at zero only then; never after `elapsed` so the countdown still
        // monotonically strictly decreases while waiting.
        if (_delayUntilOpen < TimeSpan.Zero)
        {
            _delayUntilOpen = TimeSpan.Zero;
        }
    }

    /// <summary>Verified configuration driving this schedule.</summary>
    public LauncherOpeningConfiguration Configuration { get; }

    /// <summary>Whether the latched monotonic delay has elapsed.</summary>
    public bool IsOpen(TimeSpan elapsed) => Configuration.PlayAllowed || elapsed >= _delayUntilOpen;

    /// <summary>Remaining monotonic time until the scheduled moment.</summary>
    public TimeSpan Remaining(TimeSpan elapsed)
    {
        // Example: a 15-minute delay with 20 elapsed minutes gives minus 5 minutes, reported as
        // zero.
        var remaining = _delayUntilOpen - elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
