/*
 * JSON shape of one Vultr region, mapping its id, city and country fields.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrRegionWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("city")] string City,
    [property: JsonPropertyName("country")] string Country);
