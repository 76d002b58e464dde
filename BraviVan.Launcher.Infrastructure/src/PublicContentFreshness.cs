/*
 * Three freshness states for public content: current, cached, or unavailable.
 */
namespace BraviVan.Launcher.Infrastructure;

public enum PublicContentFreshness
{
    Current = 0,
    Cached = 1,
    Unavailable = 2
}
