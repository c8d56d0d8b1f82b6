/*
 * Declares the asynchronous calls made against Vultr for instances, bandwidth, plans, locations,
 * images, power actions and snapshots. Every call takes a CancellationToken and returns a
 * VultrResult. The result is generic when data comes back and plain for actions that only report
 * an outcome. Instances are keyed by Guid, snapshots by string id and operating systems by int.
 */
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Hostpanel.Sdk.Plugins.VirtualServers;
namespace Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;

public interface IVultrApi
{
    Task<VultrResult<VultrInstance>> GetInstanceAsync(Guid id, CancellationToken ct);

    Task<VultrResult<VultrBandwidth>> GetBandwidthAsync(Guid id, CancellationToken ct);

    Task<VultrResult<IReadOnlyList<VultrInstance>>> FindInstancesByLabelAsync(string label,
        CancellationToken ct);

    /// <summary>
    /// Returns one VultrPage per call; the cursor is nullable, so a call can be made without one.
    /// </summary>
    Task<VultrResult<VultrPage<VultrInstance>>> ListInstancesAsync(string? cursor, CancellationToken ct);

    Task<VultrResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(string region, CancellationToken ct);

    Task<VultrResult<IReadOnlyList<VirtualServerLocation>>> ListLocationsAsync(CancellationToken ct);

    /// <summary>
    /// The plan id is looked up within the region passed, not across all regions.
    /// </summary>
    Task<VultrResult<VirtualServerPlan>> FindPlanAsync(string region, string planId, CancellationToken ct);

    Task<VultrResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct);

    Task<VultrResult<VirtualServerImage>> FindImageAsync(int osId, CancellationToken ct);

    Task<VultrResult<VultrCreatedInstance>> CreateInstanceAsync(VultrNewInstance instance, CancellationToken ct);

    Task<VultrResult> StartAsync(Guid id, CancellationToken ct);

    Task<VultrResult> HaltAsync(Guid id, CancellationToken ct);

    Task<VultrResult> RebootAsync(Guid id, CancellationToken ct);

    Task<VultrResult> DeleteInstanceAsync(Guid id, CancellationToken ct);

    Task<VultrResult> ChangePlanAsync(Guid id, string planId, CancellationToken ct);

    /// <summary>
    /// Unlike the other instance actions, this call and ChangeSystemAsync hand back a
    /// VultrRootPassword.
    /// </summary>
    Task<VultrResult<VultrRootPassword>> ReinstallAsync(Guid id, CancellationToken ct);

    Task<VultrResult<VultrRootPassword>> ChangeSystemAsync(Guid id, int osId, CancellationToken ct);

    Task<VultrResult<IReadOnlyList<VultrSnapshot>>> ListSnapshotsAsync(CancellationToken ct);

    Task<VultrResult> CreateSnapshotAsync(Guid id, string description, CancellationToken ct);

    Task<VultrResult> DeleteSnapshotAsync(string snapshotId, CancellationToken ct);

    Task<VultrResult> RestoreSnapshotAsync(Guid id, string snapshotId, CancellationToken ct);
}
