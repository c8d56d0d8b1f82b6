/*
 * Maps a JSON object with a single "plan" string key.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrPlanChangeWire(
    [property: JsonPropertyName("plan")] string Plan);
