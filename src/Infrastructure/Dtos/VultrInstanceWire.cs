/*
 * Immutable record that System.Text.Json fills through its constructor, matching each snake_case
 * JSON key to a parameter by the JsonPropertyName attribute on the generated property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

/// <summary>
/// The count and OS id fields are nullable, so an absent or JSON null value comes through as null
/// rather than zero; absent strings and tags also stay null.
/// </summary>
internal sealed record VultrInstanceWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("power_status")] string PowerStatus,
    [property: JsonPropertyName("server_status")] string ServerStatus,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("os_id")] int? OsId,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("tags")] List<string> Tags,
    [property: JsonPropertyName("main_ip")] string MainIp,
    [property: JsonPropertyName("v6_main_ip")] string V6MainIp,
    [property: JsonPropertyName("ram")] long? Ram,
    [property: JsonPropertyName("disk")] long? Disk,
    [property: JsonPropertyName("allowed_bandwidth")] long? AllowedBandwidth,
    [property: JsonPropertyName("default_password")] string DefaultPassword);
