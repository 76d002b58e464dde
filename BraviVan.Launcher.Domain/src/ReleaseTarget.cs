/*
 * Lists release targets, which JSON reads and writes as member names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace BraviVan.Launcher.Domain;

[JsonConverter(typeof(JsonStringEnumConverter<ReleaseTarget>))]
public enum ReleaseTarget
{
    Client,
    Launcher
}
