namespace BraviVan.Launcher.Application;

/// <summary>Starts a suspended game process with the client root as working directory.</summary>
public interface IGameProcessStarter
{
    /// <summary>Creates a process in the resumed state; never returns a process that only launched a stub.</summary>
    Task<IGameProcess> StartAsync(GameStartInfo startInfo, CancellationToken cancellationToken);
}
