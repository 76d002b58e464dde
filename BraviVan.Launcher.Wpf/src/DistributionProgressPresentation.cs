/*
 * Turns one DistributionProgress snapshot into what the progress view shows: a status sentence for
 * the phase, a detail line, and a percent with an indeterminate flag. The detail line can hold the
 * current path, file counts and megabytes; any part without data is omitted.
 */
using System.Collections.Generic;
using System.Globalization;
using BraviVan.Launcher.Application;

namespace BraviVan.Launcher.Wpf;

internal sealed record DistributionProgressPresentation(
    string Status,
    string Detail,
    double Percent,
    bool IsIndeterminate);

internal static class DistributionProgressPresenter
{
    /// <summary>
    /// The percent follows bytes where there is a byte total, else files; with neither the bar is
    /// indeterminate, except once the synchronization is complete.
    /// </summary>
    public static DistributionProgressPresentation Create(DistributionProgress progress)
    {
        // Every phase not listed, Complete included, falls through to the completion text.
        var status = progress.Phase switch
        {
            DistributionProgressPhase.CheckingManifest => "Consultando el manifiesto del canal…",
            DistributionProgressPhase.CheckingClient => "Verificando los archivos del cliente…",
            DistributionProgressPhase.DownloadingClient => "Descargando la actualización del cliente…",
            DistributionProgressPhase.ActivatingClient => "Activando la nueva versión del cliente…",
            DistributionProgressPhase.CheckingLauncher => "Verificando los archivos del launcher…",
            DistributionProgressPhase.PreparingLauncher => "Preparando la actualización del launcher…",
            DistributionProgressPhase.DownloadingLauncher => "Descargando la actualización del launcher…",
            DistributionProgressPhase.VerifyingLauncher => "Verificando la actualización del launcher…",
            DistributionProgressPhase.RestartingLauncher => "Reiniciando el launcher…",
            _ => "Actualización completada."
        };
        // Parts appear in the order path, files, bytes, joined with " · "; with none of them the
        // detail is an empty string.
        var detail = new List<string>();
        if (progress.Path is not null)
            detail.Add(progress.Path);
        if (progress.TotalFiles > 0)
            detail.Add($"{progress.CompletedFiles}/{progress.TotalFiles} archivos");
        // Bytes are divided by 1048576 and formatted with the invariant culture, so the decimal
        // separator is always '.': 5242880 of 10485760 bytes shows as "5.0/10.0 MB".
        if (progress.TotalBytes > 0)
            detail.Add(string.Create(CultureInfo.InvariantCulture,
                $"{progress.CompletedBytes / 1048576.0:0.0}/{progress.TotalBytes / 1048576.0:0.0} MB"));
        // Bytes win over files when both totals exist: 5242880 of 10485760 bytes gives 50.0
        // whatever the file counts are. The Complete phase forces 100 regardless of any counts.
        var (percent, isIndeterminate) =
            progress.Phase == DistributionProgressPhase.Complete ? (100.0, false)
            : progress.TotalBytes > 0 ? (100.0 * progress.CompletedBytes / progress.TotalBytes, false)
            : progress.TotalFiles > 0 ? (100.0 * progress.CompletedFiles / progress.TotalFiles, false)
            : (0.0, true);
        return new DistributionProgressPresentation(status, string.Join(" · ", detail), percent, isIndeterminate);
    }
}
