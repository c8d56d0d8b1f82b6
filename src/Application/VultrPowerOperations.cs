/*
 * Runs start, halt, reboot, suspend and unsuspend against the Vultr instance behind a panel
 * service. Each method first loads the instance through VultrInstanceAccess and turns a load
 * failure straight into the action result. The suspended mark kept by IVultrMarks, keyed by
 * instance id, is the state shared between calls: start and reboot refuse while it is set, suspend
 * sets it, unsuspend clears it. A request that would change nothing answers AlreadyDone without
 * calling the API.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Vultr.Application;

/// <summary>
///     The power actions plus the suspend pair. Start and reboot refuse an instance
///     that carries the suspended mark; suspension sets that mark and halts a running
///     instance, unsuspension only clears the mark.
/// </summary>
internal sealed class VultrPowerOperations
{
    /// <summary>
    /// Per-instance flags; only the Suspended mark is read and written here.
    /// </summary>
    private readonly IVultrMarks _marks;
    private readonly ILogger _logger;

    public VultrPowerOperations(ILogger logger, IVultrMarks marks)
    {
        _logger = logger;
        _marks = marks;
    }

    public async Task<PanelActionResult> StartAsync(
        IVultrApi api, PanelService service, CancellationToken ct)
    {
        var load = await VultrInstanceAccess.LoadAsync(api, service, ct);
        if (load.Failure is { } failure) return VultrInstanceAccess.ActionFor(failure);
        var instance = load.Value!;
        if (await _marks.IsSetAsync(instance.Id, VultrMark.Suspended, ct))
            return VultrInstanceAccess.Suspended();
        // This check runs before RequireSettled, so an instance that is already running answers
        // AlreadyDone without going through that call.
        if (instance.PowerStatus == VultrPowerStatus.Running)
            return PanelActionResult.AlreadyDone();   // idempotent re-run, not a Vultr error

        VultrInstanceAccess.RequireSettled(instance);
        var result = await api.StartAsync(instance.Id, ct);
        if (result.Failure is null)
            _logger.LogInformation("Vultr instance of service {ServiceId} powered on.", service.ServiceId);
        return VultrInstanceAccess.ActionFor(result, PanelActionResult.Done());
    }

    public async Task<PanelActionResult> StopAsync(
        IVultrApi api, PanelService service, CancellationToken ct)
    {
        var load = await VultrInstanceAccess.LoadAsync(api, service, ct);
        if (load.Failure is { } failure) return VultrInstanceAccess.ActionFor(failure);
        var instance = load.Value!;
        // Stop does not consult the suspended mark, so a suspended instance can still be halted
        // here.
        if (instance.PowerStatus == VultrPowerStatus.Stopped)
            return PanelActionResult.AlreadyDone();
        VultrInstanceAccess.RequireSettled(instance);

        var result = await api.HaltAsync(instance.Id, ct);
        if (result.Failure is null)
            _logger.LogInformation("Vultr instance of service {ServiceId} halted.", service.ServiceId);
        return VultrInstanceAccess.ActionFor(result, PanelActionResult.Done());
    }

    public async Task<PanelActionResult> RebootAsync(
        IVultrApi api, PanelService service, CancellationToken ct)
    {
        var load = await VultrInstanceAccess.LoadAsync(api, service, ct);
        if (load.Failure is { } failure) return VultrInstanceAccess.ActionFor(failure);
        var instance = load.Value!;
        if (await _marks.IsSetAsync(instance.Id, VultrMark.Suspended, ct))
            return VultrInstanceAccess.Suspended();
        VultrInstanceAccess.RequireSettled(instance);
        // Unlike in StartAsync, this check follows RequireSettled. A stopped instance is refused
        // as InvalidState rather than AlreadyDone, because a reboot needs a running instance.
        if (instance.PowerStatus == VultrPowerStatus.Stopped)
            return PanelActionResult.Refused(PanelRefusalReason.InvalidState);

        var result = await api.RebootAsync(instance.Id, ct);
        if (result.Failure is null)
            _logger.LogInformation("Vultr instance of service {ServiceId} rebooted.", service.ServiceId);
        return VultrInstanceAccess.ActionFor(result, PanelActionResult.Done());
    }

    public async Task<PanelActionResult> SuspendAsync(
        IVultrApi api, PanelService service, CancellationToken ct)
    {
        var load = await VultrInstanceAccess.LoadAsync(api, service, ct);
        if (load.Failure is { } failure) return VultrInstanceAccess.ActionFor(failure);
        var instance = load.Value!;
        VultrInstanceAccess.RequireSettled(instance);
        // Records whether the mark or the power state was altered. For example, an instance that
        // is already marked and already stopped leaves this false and gets AlreadyDone, while a
        // marked but running instance is halted and gets Done.
        var changed = false;

        if (!await _marks.IsSetAsync(instance.Id, VultrMark.Suspended, ct))
        {
            // The mark is written before the halt. If the halt then fails, the mark stays set and
            // the failure is returned, so a repeat call finds the mark, skips this step and
            // retries only the halt.
            await _marks.SetAsync(instance.Id, VultrMark.Suspended, true, ct);
            changed = true;
        }

        // One-shot: an already-stopped instance is left alone.
        if (instance.PowerStatus == VultrPowerStatus.Running)
        {
            if ((await api.HaltAsync(instance.Id, ct)).Failure is { } haltFailure)
                return VultrInstanceAccess.ActionFor(haltFailure);
            changed = true;
        }
        if (changed)
            _logger.LogInformation("Vultr instance of service {ServiceId} suspended.", service.ServiceId);
        return changed ? PanelActionResult.Done() : PanelActionResult.AlreadyDone();
    }

    public async Task<PanelActionResult> UnsuspendAsync(
        IVultrApi api, PanelService service, CancellationToken ct)
    {
        var load = await VultrInstanceAccess.LoadAsync(api, service, ct);
        if (load.Failure is { } failure) return VultrInstanceAccess.ActionFor(failure);
        var instance = load.Value!;
        // Unsuspension checks neither the power state nor the API. An unmarked instance answers
        // AlreadyDone whatever its power status.
        if (!await _marks.IsSetAsync(instance.Id, VultrMark.Suspended, ct))
            return PanelActionResult.AlreadyDone();   // not suspended

        // Clearing the mark does not start the instance; a later StartAsync call now passes its
        // suspended check.
        await _marks.SetAsync(instance.Id, VultrMark.Suspended, false, ct);
        _logger.LogInformation("Vultr instance of service {ServiceId} unsuspended.", service.ServiceId);
        return PanelActionResult.Done();
    }
}
