/*
 * Carries one day's outgoing byte count from the JSON, null when absent.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrBandwidthDayWire(
    [property: JsonPropertyName("outgoing_bytes")] long? OutgoingBytes);
