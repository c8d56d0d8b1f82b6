/*
 * Answers the panel's read-only queries against Vultr: instance usage, console availability,
 * image, plan and location catalogs, paged server lists and a connection probe. Each method
 * receives the IVultrApi per call and turns a VultrFailure into a panel refusal, through
 * VultrInstanceAccess for calls bound to one service's instance and through VultrErrors.ToRefusal
 * for the others. The suspension state shown in usage and server lists comes from the local marks
 * store, not from Vultr. The clock supplies both the month measured for bandwidth and the usage
 * timestamp.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Vultr.Application;

/// <summary>
/// Read-only account and catalog operations. None of these mutate Vultr or the local store.
/// </summary>
internal sealed class VultrReadOperations
{
    /// <summary>
    /// Injected clock, read once per usage call so the bandwidth month and the reported timestamp
    /// come from the same instant.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Local store of per-instance marks, queried here only for the Suspended mark.
    /// </summary>
    private readonly IVultrMarks _marks;

    public VultrReadOperations(TimeProvider time, IVultrMarks marks)
    {
        _time = time;
        _marks = marks;
    }

    /// <summary>Usage from the instance, its bandwidth for the current month and the suspension mark.</summary>
    public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        IVultrApi api, PanelService service, CancellationToken ct)
    {
        // Resolves the Vultr instance behind the panel service; a failed lookup ends the call
        // before any bandwidth or mark query runs.
        VultrResult<VultrInstance> loaded = await VultrInstanceAccess.LoadAsync(api, service, ct);

        if (loaded.Failure is { } failure)
        {
            return VultrInstanceAccess.ValueFor<VirtualServerUsage>(failure);
        }

        VultrInstance instance = loaded.Value;
        DateTimeOffset now = _time.GetUtcNow();
        VultrResult<VultrBandwidth> bandwidth = await api.GetBandwidthAsync(instance.Id, ct);

        // A bandwidth failure does not fail the usage report: the used figure becomes null while
        // the other fields are still returned.
        long? used = bandwidth.Failure is null
            ? bandwidth.Value.OutgoingBytesInMonthOf(now)
            : null;

        // Suspension is read from the local mark, and PowerStateWhen combines it with the
        // instance's own state.
        bool suspended = await _marks.IsSetAsync(instance.Id, VultrMark.Suspended, ct);

        // The null arguments are figures this code never fills in, while memory, disk and
        // bandwidth allowances come from the instance.
        return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
            instance.PowerStateWhen(suspended),
            null,
            null,
            instance.MemoryBytes,
            null,
            instance.DiskBytes,
            used,
            instance.BandwidthBytes,
            now));
    }

    /// <summary>Console access is not supported; only a failed instance lookup is reported as such.</summary>
    public async Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> ConsoleAsync(
        IVultrApi api, PanelService service, CancellationToken ct)
    {
        VultrResult<VultrInstance> loaded = await VultrInstanceAccess.LoadAsync(api, service, ct);

        // A failed lookup is reported first, so NotSupported is returned only when the instance
        // actually exists.
        return loaded.Failure is { } failure
            ? VultrInstanceAccess.ValueFor<VirtualServerConsole>(failure)
            : ValueResult<VirtualServerConsole, PanelRefusalReason>.NotSupported();
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        IVultrApi api, CancellationToken ct)
    {
        VultrResult<IReadOnlyList<VirtualServerImage>> result = await api.ListImagesAsync(ct);

        return result.Failure is { } failure
            ? ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Refused(VultrErrors.ToRefusal(failure))
            : ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(result.Value);
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        IVultrApi api, string region, CancellationToken ct)
    {
        // Null or unknown regions are refused as Validation without contacting Vultr.
        if (region is null || !VultrRegions.IsValid(region))
        {
            return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Refused(PanelRefusalReason.Validation);
        }

        VultrResult<IReadOnlyList<VirtualServerPlan>> result = await api.ListPlansAsync(region, ct);

        return result.Failure is { } failure
            ? ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Refused(VultrErrors.ToRefusal(failure))
            : ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Done(result.Value);
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        IVultrApi api, CancellationToken ct)
    {
        VultrResult<IReadOnlyList<VirtualServerLocation>> locations = await api.ListLocationsAsync(ct);

        return locations.Failure is { } failure
            ? ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>.Refused(VultrErrors.ToRefusal(failure))
            : ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>.Done(locations.Value);
    }

    /// <summary>One Vultr page, with the cursor for the next one.</summary>
    public async Task<PanelAccountListResult> ListServersAsync(
        IVultrApi api, string? cursor, CancellationToken ct)
    {
        // A null cursor asks for the first page; a non-null cursor that fails the format check is
        // refused before any API call.
        if (cursor is not null && !VultrPaging.IsValidCursor(cursor))
        {
            return PanelAccountListResult.Refused(PanelRefusalReason.Validation);
        }

        VultrResult<VultrPage<VultrInstance>> listed = await api.ListInstancesAsync(cursor, ct);

        if (listed.Failure is { } failure)
        {
            return PanelAccountListResult.Refused(VultrErrors.ToRefusal(failure));
        }

        List<PanelAccount> accounts = [];

        foreach (VultrInstance instance in listed.Value.Items)
        {
            // One mark lookup per instance, awaited in turn, so the cost of a page grows with its
            // item count.
            bool suspended = await _marks.IsSetAsync(instance.Id, VultrMark.Suspended, ct);

            accounts.Add(new PanelAccount(
                instance.Reference,
                instance.Label,
                suspended ? PanelAccountStatus.Suspended : PanelAccountStatus.Active,
                instance.PlanId,
                null));
        }

        // Vultr's next cursor is passed through unchanged for the caller to send back.
        return PanelAccountListResult.Page(accounts, listed.Value.NextCursor);
    }

    public async Task<PanelConnectionTestResult> TestConnectionAsync(IVultrApi api, CancellationToken ct)
    {
        try
        {
            VultrResult<VultrPage<VultrInstance>> probe = await api.ListInstancesAsync(null, ct);

            if (probe.Failure is { } failure)
            {
                // Only AccessDenied is reported as an authentication problem; every other failure
                // counts as a connection failure.
                return failure == VultrFailure.AccessDenied
                    ? PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed)
                    : PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConnectionFailed);
            }

            VultrPage<VultrInstance> page = probe.Value;
            // Prefers Vultr's reported total; without it, the count is the items on the first page
            // alone.
            int instances = page.Total ?? page.Items.Count;

            return PanelConnectionTestResult.Connected(null, instances);
        }
        catch (VultrApiException)
        {
            // A VultrApiException from the probe is reported as a connection failure, while any
            // other exception type propagates to the caller.
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConnectionFailed);
        }
    }
}
