/*
 * Request body naming the snapshot to restore, sent as snapshot_id.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrRestoreWire(
    [property: JsonPropertyName("snapshot_id")] string SnapshotId);
