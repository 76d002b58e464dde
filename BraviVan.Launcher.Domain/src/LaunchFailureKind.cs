/*
 * Lists the categories that a game launch failure can be reported under.
 */
namespace BraviVan.Launcher.Domain;

public enum LaunchFailureKind
{
    Configuration,
    AlreadyRunning,
    ClientMissing,
    ClientRejected,
    EarlyExit,
    Timeout,
    StartFailed,
    Cancelled,
    SessionConflict
}
