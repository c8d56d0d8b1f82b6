/*
 * JSON shape of a region list response: the regions array plus its meta object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrRegionsWire(
    [property: JsonPropertyName("regions")] List<VultrRegionWire> Regions,
    [property: JsonPropertyName("meta")] VultrMetaWire Meta);
