/*
 * The JSON body for a snapshot request, naming the instance by instance_id and giving a
 * description.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record VultrCreateSnapshotWire(
    [property: JsonPropertyName("instance_id")] string InstanceId,
    [property: JsonPropertyName("description")] string Description);
