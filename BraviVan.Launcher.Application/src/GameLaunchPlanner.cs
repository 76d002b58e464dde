using System.Text.Json;
using BraviVan.Launcher.Domain;

namespace BraviVan.Launcher.Application;

/// <summary>
/// The client starts in its own folder, where it also finds the runtime contract.
/// </summary>
public sealed record GameStartInfo(
    string Executable,
    string WorkingDirectory,
    string ContractPath);

public static class GameLaunchPlanner
{
    private const string ContractFileName = "bravivan-runtime-contract.json";

    public static GameStartInfo BuildStartInfo(LauncherConfiguration configuration, GameLanguage language)
    {
        // A missing client is reported before anything is written next to it.
        if (!File.Exists(configuration.ClientExecutable))
        {
            throw new GameLaunchException(
                LaunchFailureKind.ClientMissing,
                "No se encontró el ejecutable del cliente: " + configuration.ClientExecutable);
        }

        var workingDirectory = Path.GetDirectoryName(Path.GetFullPath(configuration.ClientExecutable))!;
        return new GameStartInfo(
            configuration.ClientExecutable,
            workingDirectory,
            Path.Combine(workingDirectory, ContractFileName));
    }
}

public static class GameRuntimeContract
{
    /// <summary>What the controlled start holds while the client starts.</summary>
    public static string StartExecutionDemandCategories() =>
        string.Join(",", "installation_lock", "single_instance_mutex", "runtime_contract");
}

/// <summary>
/// The runtime contract file for one start; disposing it deletes the file.
/// </summary>
public sealed class TemporaryGameRuntimeContract : IDisposable
{
    private readonly string _path;

    private TemporaryGameRuntimeContract(string path)
    {
        _path = path;
    }

    public static IDisposable Create(string path, GameLanguage language)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(new { language = language.ToString() }));
        return new TemporaryGameRuntimeContract(path);
    }

    public void Dispose() => File.Delete(_path);
}
