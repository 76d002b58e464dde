/*
 * Lists per-file release policies, which JSON reads and writes as member names rather than
 * numbers.
 */
using System.Text.Json.Serialization;

namespace BraviVan.Launcher.Domain;

[JsonConverter(typeof(JsonStringEnumConverter<ReleaseFilePolicy>))]
public enum ReleaseFilePolicy
{
    Managed,
    Preserved,
    Excluded
}
