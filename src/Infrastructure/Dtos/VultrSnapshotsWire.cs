/*
 * JSON shape of a snapshot list response: the snapshots array plus its meta object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrSnapshotsWire(
    [property: JsonPropertyName("snapshots")] List<VultrSnapshotWire> Snapshots,
    [property: JsonPropertyName("meta")] VultrMetaWire Meta);
