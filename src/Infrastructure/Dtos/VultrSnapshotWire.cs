/*
 * JSON shape of one snapshot; size is nullable, so a missing or null size deserializes to null
 * rather than zero.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrSnapshotWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("date_created")] string DateCreated,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("status")] string Status);
