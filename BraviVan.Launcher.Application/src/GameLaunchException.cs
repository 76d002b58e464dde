/*
 * Carries a LaunchFailureKind with the message so callers can tell launch failures apart by kind.
 */
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Application;

public sealed class GameLaunchException(
    LaunchFailureKind kind,
    string message,
    Exception? innerException = null) : Exception(message, innerException)
{
    public LaunchFailureKind Kind { get; } = kind;
}
