using System;

namespace BraviVan.Launcher.Wpf;

/// <summary>
/// One news card; the configured item has no image or link, a portal item has both.
/// </summary>
public sealed record LauncherNewsItemViewModel(
    string Title,
    string Body,
    string Category,
    Uri? ImageUrl = null,
    Uri? Url = null);

internal enum ServerPresentation
{
    Online,
    Intermittent,
    Down,
    Unknown
}
