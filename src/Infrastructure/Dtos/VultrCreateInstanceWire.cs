/*
 * The JSON body for creating an instance, with each property mapped to a snake_case field name
 * through JsonPropertyName.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// Only UserData has a per-property rule that leaves it out of the serialized JSON when it is null.
/// </summary>
internal sealed record VultrCreateInstanceWire(
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("os_id")] int OsId,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags,
    [property: JsonPropertyName("backups")] string Backups,
    [property: JsonPropertyName("enable_ipv6")] bool EnableIpv6,
    [property: JsonPropertyName("user_data")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UserData);
