/*
 * JSON shape of an operating system list: the os array maps to Systems, alongside meta.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrSystemsWire(
    [property: JsonPropertyName("os")] List<VultrSystemWire> Systems,
    [property: JsonPropertyName("meta")] VultrMetaWire Meta);
