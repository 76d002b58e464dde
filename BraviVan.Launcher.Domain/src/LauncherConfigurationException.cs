/*
 * Declares a sealed exception type that carries only a message.
 */
namespace BraviVan.Launcher.Domain;

public sealed class LauncherConfigurationException(string message) : Exception(message);
