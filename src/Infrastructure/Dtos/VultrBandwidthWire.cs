/*
 * Holds the bandwidth map from the JSON, keyed by the day text, with null when absent.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrBandwidthWire(
    [property: JsonPropertyName("bandwidth")] Dictionary<string, VultrBandwidthDayWire>? Bandwidth);
