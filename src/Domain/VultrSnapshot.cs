using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>An instance snapshot, in the terms the panel consumes.</summary>
/// <param name="Id">The snapshot's token, in the form <see cref="VultrReferences" /> accepts.</param>
/// <param name="Description">The name the snapshot was taken under.</param>
/// <param name="CreatedAt"><see langword="null" /> when the wording did not parse.</param>
/// <param name="SizeBytes"><see langword="null" /> while the snapshot is still being taken.</param>
/// <param name="Status">The snapshot's lifecycle state.</param>
public sealed record VultrSnapshot(
    string Id,
    string Description,
    DateTimeOffset? CreatedAt,
    long? SizeBytes,
    VultrSnapshotStatus Status);
