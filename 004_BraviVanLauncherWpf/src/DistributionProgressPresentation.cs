namespace BraviVan.Launcher.Wpf;

/// <summary>
/// An immutable snapshot of progress text and bar state, compared by value as a record.
/// </summary>
internal sealed record DistributionProgressPresentation(
    string Status,
    string Detail,
    double Percent,
    bool IsIndeterminate);
