/*
 * Binds one JSON plan object by its snake_case keys; nullable numbers stay null when a value is
 * absent, and locations arrive as a string list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrPlanWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("vcpu_count")] int? VcpuCount,
    [property: JsonPropertyName("ram")] long? Ram,
    [property: JsonPropertyName("disk")] long? Disk,
    [property: JsonPropertyName("locations")] List<string> Locations);
