/*
 * Request body carrying the operating system id, sent as os_id.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrSystemChangeWire(
    [property: JsonPropertyName("os_id")] int OsId);
