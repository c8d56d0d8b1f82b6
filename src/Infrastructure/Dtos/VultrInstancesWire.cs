/*
 * Maps a list response holding the instances array and a meta object beside it.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record VultrInstancesWire(
    [property: JsonPropertyName("instances")] List<VultrInstanceWire> Instances,
    [property: JsonPropertyName("meta")] VultrMetaWire Meta);
