/*
 * Binds a JSON "meta" object: an optional integer total and a nested links record.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrMetaWire(
    [property: JsonPropertyName("total")] int? Total,
    [property: JsonPropertyName("links")] VultrLinksWire Links);
