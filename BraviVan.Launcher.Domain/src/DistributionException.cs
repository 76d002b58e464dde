/*
 * Carries a message and an optional inner exception through to the base Exception.
 */
namespace BraviVan.Launcher.Domain;

public sealed class DistributionException : Exception
{
    public DistributionException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
