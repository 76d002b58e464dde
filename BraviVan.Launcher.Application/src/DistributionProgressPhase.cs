/*
 * Names the reportable steps of a distribution run: manifest check, client download and
 * activation, launcher download, verification and restart, and completion.
 */
namespace BraviVan.Launcher.Application;

/// <summary>Coarse translatable phases for launcher presentation.</summary>
public enum DistributionProgressPhase
{
    CheckingManifest,
    CheckingClient,
    DownloadingClient,
    ActivatingClient,
    CheckingLauncher,
    PreparingLauncher,
    DownloadingLauncher,
    VerifyingLauncher,
    RestartingLauncher,
    Complete,
}
