/*
 * Reads only the status field of an error body, left null when absent.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record VultrErrorWire(
    [property: JsonPropertyName("status")] int? Status);
