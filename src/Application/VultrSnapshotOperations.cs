using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Vultr.Application;

/// <summary>
/// The snapshots of a service's instance. Vultr keeps one snapshot list for the whole account, so
/// only a snapshot whose description <see cref="VultrSnapshotDescriptions"/> reads back for the
/// instance belongs to it; any other is never listed, restored or deleted here.
/// </summary>
internal sealed class VultrSnapshotOperations
{
    private readonly ILogger _logger;
    private readonly IVultrMarks _marks;

    public VultrSnapshotOperations(ILogger logger, IVultrMarks marks)
    {
        _logger = logger;
        _marks = marks;
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListAsync(
        IVultrApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await VultrInstanceAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return VultrInstanceAccess.ValueFor<IReadOnlyList<VirtualServerRestorePoint>>(failure);
        }

        var listed = await api.ListSnapshotsAsync(ct);
        if (listed.Failure is { } listFailed)
        {
            return VultrInstanceAccess.ValueFor<IReadOnlyList<VirtualServerRestorePoint>>(listFailed);
        }

        var points = new List<VirtualServerRestorePoint>();
        foreach (var snapshot in listed.Value)
        {
            if (VultrSnapshotDescriptions.TryRead(snapshot.Description, loaded.Value.Id, out var name))
            {
                points.Add(new VirtualServerRestorePoint(snapshot.Id, name, snapshot.CreatedAt, snapshot.SizeBytes,
                    snapshot.Status == VultrSnapshotStatus.Complete));
            }
        }

        return ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.Done(points);
    }

    public async Task<PanelActionResult> CreateAsync(
        IVultrApi api, VirtualServerRestorePointCreateContext context, CancellationToken ct)
    {
        // The name becomes part of the description, so one that could not be read back is refused
        // before any request.
        if (!VultrSnapshotDescriptions.IsValidName(context.Name))
        {
            return PanelActionResult.Refused(PanelRefusalReason.Validation);
        }

        var loaded = await VultrInstanceAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return VultrInstanceAccess.ActionFor(failure);
        }

        var instance = loaded.Value;
        if (await _marks.IsSetAsync(instance.Id, VultrMark.Suspended, ct))
        {
            return VultrInstanceAccess.Suspended();
        }

        VultrInstanceAccess.RequireSettled(instance);

        var created = await api.CreateSnapshotAsync(instance.Id,
            VultrSnapshotDescriptions.For(instance.Id, context.Name), ct);
        if (created.Failure is null)
        {
            _logger.LogInformation("Vultr snapshot of service {ServiceId} taken.", context.Service.ServiceId);
        }

        return VultrInstanceAccess.ActionFor(created, PanelActionResult.Done());
    }

    public async Task<PanelActionResult> RestoreAsync(
        IVultrApi api, VirtualServerRestorePointContext context, CancellationToken ct)
    {
        var loaded = await VultrInstanceAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return VultrInstanceAccess.ActionFor(failure);
        }

        var instance = loaded.Value;
        if ((await FindOwnAsync(api, instance.Id, context.RestorePointId, ct)).Failure is { } notOwn)
        {
            return VultrInstanceAccess.ActionFor(notOwn);
        }

        if (await _marks.IsSetAsync(instance.Id, VultrMark.Suspended, ct))
        {
            return VultrInstanceAccess.Suspended();
        }

        VultrInstanceAccess.RequireSettled(instance);

        if (await _marks.IsSetAsync(instance.Id, VultrMark.Restoring, ct))
        {
            await _marks.SetAsync(instance.Id, VultrMark.Restoring, false, ct);
            _logger.LogWarning(
                "Vultr restore of service {ServiceId} was started earlier and is not run again.",
                context.Service.ServiceId);
            return PanelActionResult.Refused(PanelRefusalReason.DeployFailed);
        }

        // The mark is set just before the provider call and cleared right after, whatever the
        // outcome, as for a reinstall.
        await _marks.SetAsync(instance.Id, VultrMark.Restoring, true, ct);
        var restored = await api.RestoreSnapshotAsync(instance.Id, context.RestorePointId, ct);
        await _marks.SetAsync(instance.Id, VultrMark.Restoring, false, ct);
        if (restored.Failure is null)
        {
            _logger.LogInformation("Vultr instance of service {ServiceId} restored from a snapshot.",
                context.Service.ServiceId);
        }

        return VultrInstanceAccess.ActionFor(restored, PanelActionResult.Done());
    }

    public async Task<PanelActionResult> DeleteAsync(
        IVultrApi api, VirtualServerRestorePointContext context, CancellationToken ct)
    {
        var loaded = await VultrInstanceAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return VultrInstanceAccess.ActionFor(failure);
        }

        if ((await FindOwnAsync(api, loaded.Value.Id, context.RestorePointId, ct)).Failure is { } notOwn)
        {
            return VultrInstanceAccess.ActionFor(notOwn);
        }

        var deleted = await api.DeleteSnapshotAsync(context.RestorePointId, ct);
        if (deleted.Failure is null)
        {
            _logger.LogInformation("Vultr snapshot of service {ServiceId} deleted.", context.Service.ServiceId);
        }

        return VultrInstanceAccess.ActionFor(deleted, PanelActionResult.Done());
    }

    /// <summary>
    /// Accepts only an id of the token shape that names one of the instance's own snapshots; a
    /// foreign snapshot is not found, as though it did not exist.
    /// </summary>
    private static async Task<VultrResult> FindOwnAsync(
        IVultrApi api, Guid instance, string snapshotId, CancellationToken ct)
    {
        if (!VultrReferences.TryParse(snapshotId, out _))
        {
            return VultrResult.Fail(VultrFailure.NotFound);
        }

        var listed = await api.ListSnapshotsAsync(ct);
        if (listed.Failure is { } failed)
        {
            return VultrResult.Fail(failed);
        }

        return listed.Value.Any(snapshot => snapshot.Id == snapshotId
                && VultrSnapshotDescriptions.TryRead(snapshot.Description, instance, out _))
            ? VultrResult.Accept()
            : VultrResult.Fail(VultrFailure.NotFound);
    }
}
