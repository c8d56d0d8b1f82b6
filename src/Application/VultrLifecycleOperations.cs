/*
 * Turns panel requests on a virtual server (create, terminate, rebuild, plan change, root password
 * reset) into calls on an IVultrApi passed in with each request, and maps each Vultr failure to a
 * panel refusal or action result. Each method runs its local checks first, then looks up the
 * instance or catalog entries, and only then makes the changing call. Marks kept per instance id
 * through IVultrMarks (Suspended, Reinstalling, ChangingPlan) are state shared between calls.
 * Rebuild and plan change set a mark before their changing call and clear it afterwards, so a
 * later call can tell that a step was started earlier. Create first searches for instances with
 * the same label, so a repeated create whose first answer was lost returns the standing instance
 * instead of making a second one.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Vultr.Application;

/// <summary>
/// Vultr instance lifecycle — what the panel asks the module to do with a virtual server.
/// </summary>
internal sealed class VultrLifecycleOperations
{
    private readonly ILogger _logger;
    /// <summary>
    /// Flags kept per instance id and shared across calls; terminate clears them, while rebuild and
    /// plan change read and write them around their changing calls.
    /// </summary>
    private readonly IVultrMarks _marks;

    public VultrLifecycleOperations(ILogger logger, IVultrMarks marks)
    {
        _logger = logger;
        _marks = marks;
    }

    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        IVultrApi api, VirtualServerCreateContext context, string region, CancellationToken ct)
    {
        // Checks that need no network come first, so bad input is refused before any Vultr request
        // is made.
        if (!VultrNames.IsValid(context.Name))
        {
            return Refused(PanelRefusalReason.InvalidInstanceName);
        }

        if (string.IsNullOrWhiteSpace(context.Plan.Name))
        {
            return Refused(PanelRefusalReason.UnknownPlan);
        }

        if (!VultrSystemIds.TryParse(context.ImageId, out var osId))
        {
            return Refused(PanelRefusalReason.UnknownImage);
        }

        var sshPublicKey = context.SshPublicKey;
        // The SSH key is optional: a null key passes, and only a key that is given must be valid.
        if (sshPublicKey is not null && !VultrUserData.IsValidKey(sshPublicKey))
        {
            return Refused(PanelRefusalReason.DeployFailed);
        }

        // The region is a separate argument, not part of the context, so it is checked here for
        // null as well as validity.
        if (region is null || !VultrRegions.IsValid(region))
        {
            return Refused(PanelRefusalReason.DeployFailed);
        }

        var options = VultrProductOptions.Read(context.ProductOptions);
        if (options is null)
        {
            return Refused(PanelRefusalReason.DeployFailed);
        }

        // Searching by label before creating lets a repeated create find the instance that an
        // earlier, unanswered attempt made.
        var existing = await api.FindInstancesByLabelAsync(context.Name, ct);
        if (existing.Failure is { } lookupFailed)
        {
            return Refused(VultrErrors.ToRefusal(lookupFailed));
        }

        if (existing.Value.Count > 0)
        {
            // Any instance holding this label goes to EarlierAttempt, which decides by its tags
            // whether it belongs to this service.
            return EarlierAttempt(existing.Value, context.Service.ServiceId);
        }

        // The plan and image lookups only prove that the entries exist, and their values are
        // discarded; NotFound gives a specific reason, while other failures go through
        // VultrErrors.ToRefusal.
        if ((await api.FindPlanAsync(region, context.Plan.Name, ct)).Failure is { } needPlan)
        {
            return needPlan == VultrFailure.NotFound
                ? Refused(PanelRefusalReason.UnknownPlan)
                : Refused(VultrErrors.ToRefusal(needPlan));
        }

        if ((await api.FindImageAsync(osId, ct)).Failure is { } needImage)
        {
            return needImage == VultrFailure.NotFound
                ? Refused(PanelRefusalReason.UnknownImage)
                : Refused(VultrErrors.ToRefusal(needImage));
        }

        var created = await api.CreateInstanceAsync(
            new VultrNewInstance(context.Name, region, context.Plan.Name, osId,
                context.Service.ServiceId, context.SshPublicKey, options), ct);
        if (created.Failure is { } createFailed)
        {
            return Refused(VultrErrors.ToRefusal(createFailed));
        }

        _logger.LogInformation("Vultr instance created for service {ServiceId}.", context.Service.ServiceId);
        var instance = created.Value.Instance;
        // The root password is taken from the create answer; it is the only point in this code
        // where a new password is read.
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(new VirtualServerInstance(
            instance.Reference, instance.Ipv4Address, instance.Ipv6Address, created.Value.RootPassword.Value));
    }

    public async Task<PanelActionResult> TerminateAsync(
        IVultrApi api, PanelService service, CancellationToken ct)
    {
        // A reference that cannot be parsed is treated as having nothing to delete, so the request
        // is reported as already done.
        if (!VultrReferences.TryParse(service.ProvisioningRef, out var id))
        {
            return PanelActionResult.AlreadyDone();
        }

        var deleted = await api.DeleteInstanceAsync(id, ct);
        if (deleted.Failure is { } failure)
        {
            // Failures other than NotFound keep the marks, so a retry still sees them; NotFound
            // means the instance is gone already, and its marks are cleared.
            if (failure != VultrFailure.NotFound)
            {
                return VultrInstanceAccess.ActionFor(failure);
            }

            await _marks.ClearAsync(id, ct);
            return PanelActionResult.AlreadyDone();
        }

        await _marks.ClearAsync(id, ct);
        _logger.LogInformation("Vultr instance of service {ServiceId} deleted.", service.ServiceId);
        return PanelActionResult.Done();
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        IVultrApi api, VirtualServerRebuildContext context, CancellationToken ct)
    {
        var loaded = await VultrInstanceAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return VultrInstanceAccess.ValueFor<VirtualServerRootPassword>(failure);
        }

        var instance = loaded.Value;
        if (await _marks.IsSetAsync(instance.Id, VultrMark.Suspended, ct))
        {
            return VultrInstanceAccess.Suspended<VirtualServerRootPassword>();
        }

        if (!VultrSystemIds.TryParse(context.ImageId, out var osId))
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(
                PanelRefusalReason.UnknownImage);
        }

        // The suspension and image id are checked before settlement, so these refusals come back
        // even while the instance is busy.
        VultrInstanceAccess.RequireSettled(instance);

        if (await _marks.IsSetAsync(instance.Id, VultrMark.Reinstalling, ct))
        {
            await _marks.SetAsync(instance.Id, VultrMark.Reinstalling, false, ct);
            _logger.LogWarning(
                "Vultr reinstall of service {ServiceId} was started earlier and is not run again.",
                context.Service.ServiceId);
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(
                PanelRefusalReason.DeployFailed);
        }

        if ((await api.FindImageAsync(osId, ct)).Failure is { } needImage)
        {
            return needImage == VultrFailure.NotFound
                ? ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(
                    PanelRefusalReason.UnknownImage)
                : VultrInstanceAccess.ValueFor<VirtualServerRootPassword>(needImage);
        }

        // The mark brackets the API call. If the call throws, the mark stays set, and the next
        // rebuild is refused once by the check above.
        await _marks.SetAsync(instance.Id, VultrMark.Reinstalling, true, ct);
        // With the same OS a plain reinstall is used; a different OS id switches the system
        // instead.
        var rebuilt = instance.OsId == osId
            ? await api.ReinstallAsync(instance.Id, ct)
            : await api.ChangeSystemAsync(instance.Id, osId, ct);
        await _marks.SetAsync(instance.Id, VultrMark.Reinstalling, false, ct);
        if (rebuilt.Failure is { } rebuildFailed)
        {
            return VultrInstanceAccess.ValueFor<VirtualServerRootPassword>(rebuildFailed);
        }

        _logger.LogInformation("Vultr instance of service {ServiceId} reinstalled.", context.Service.ServiceId);
        var password = rebuilt.Value.Value;
        // A successful rebuild without a password is still refused, because the panel could not
        // tell the customer the new root password.
        if (password is null)
        {
            _logger.LogWarning(
                "Vultr reinstall of service {ServiceId} answered no root password.",
                context.Service.ServiceId);
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(
                PanelRefusalReason.DeployFailed);
        }

        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(new VirtualServerRootPassword(password));
    }

    public async Task<PanelActionResult> ChangePlanAsync(
        IVultrApi api, PanelChangePackageContext context, CancellationToken ct)
    {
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

        // The instance is already on the wanted plan. While it is still settling, a previous move
        // is finishing, so the answer is Pending; once it has settled, the ChangingPlan mark is
        // cleared and the request counts as done.
        if (instance.PlanId == context.Package.Name)
        {
            if (!instance.IsSettled)
            {
                return PanelActionResult.Pending();
            }

            await _marks.SetAsync(instance.Id, VultrMark.ChangingPlan, false, ct);
            return PanelActionResult.AlreadyDone();
        }

        // Only an unsettled instance that carries our ChangingPlan mark waits as Pending; one
        // without the mark falls through to RequireSettled below.
        if (!instance.IsSettled && await _marks.IsSetAsync(instance.Id, VultrMark.ChangingPlan, ct))
        {
            return PanelActionResult.Pending();
        }

        var plan = await api.FindPlanAsync(instance.Region, context.Package.Name, ct);
        if (plan.Failure is { } needPlan)
        {
            return needPlan == VultrFailure.NotFound
                ? PanelActionResult.Refused(PanelRefusalReason.UnknownPlan)
                : VultrInstanceAccess.ActionFor(needPlan);
        }

        // Moving to a smaller disk is refused, but only when both sizes are known; for example,
        // wanted 50 GB against 80 GB present is refused, while an unknown size on either side lets
        // the move proceed.
        if (plan.Value.DiskBytes is { } wanted && instance.DiskBytes is { } have && wanted < have)
        {
            return PanelActionResult.Refused(PanelRefusalReason.DeployFailed);
        }

        VultrInstanceAccess.RequireSettled(instance);

        await _marks.SetAsync(instance.Id, VultrMark.ChangingPlan, true, ct);
        var moved = await api.ChangePlanAsync(instance.Id, context.Package.Name, ct);
        // The mark is kept only when the move is Unfinished, so later calls answer Pending until
        // the instance settles on the new plan; any other outcome clears it.
        if (moved.Failure is not VultrFailure.Unfinished)
        {
            await _marks.SetAsync(instance.Id, VultrMark.ChangingPlan, false, ct);
        }

        if (moved.Failure is null)
        {
            _logger.LogInformation("Vultr instance of service {ServiceId} moved to another plan.",
                context.Service.ServiceId);
        }

        // Done is passed as the answer to use when the move had no failure.
        return VultrInstanceAccess.ActionFor(moved, PanelActionResult.Done());
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        IVultrApi api, PanelChangePasswordContext context, CancellationToken ct)
    {
        // The instance is loaded only so that a missing or unreachable instance reports its own
        // failure; otherwise a reset is answered as not supported.
        var loaded = await VultrInstanceAccess.LoadAsync(api, context.Service, ct);

        return loaded.Failure is { } failure
            ? VultrInstanceAccess.ValueFor<VirtualServerRootPassword>(failure)
            : ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotSupported();
    }

    /// <summary>
    /// Fixes the result type parameters for CreateAsync and EarlierAttempt.
    /// </summary>
    private static ValueResult<VirtualServerInstance, PanelRefusalReason> Refused(PanelRefusalReason reason)
    {
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(reason);
    }

    /// <summary>
    /// A Vultr instance this service owns is standing already, so the create found an attempt whose answer was lost.
    /// </summary>
    private static ValueResult<VirtualServerInstance, PanelRefusalReason> EarlierAttempt(
        IReadOnlyList<VultrInstance> holders, int serviceId)
    {
        // Only an instance whose tags mark it as owned by this service id counts. If none
        // qualifies, the label belongs to someone else and the name is refused.
        var holder = holders.FirstOrDefault(h => VultrTags.IsOwnedBy(h.Tags, serviceId));
        if (holder is null)
        {
            return Refused(PanelRefusalReason.InvalidInstanceName);
        }

        VultrInstanceAccess.RequireSettled(holder);
        // The search gives no root password, so the password is null and PasswordUnknown is set
        // for the panel.
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.AlreadyDone(new VirtualServerInstance(
            holder.Reference, holder.Ipv4Address, holder.Ipv6Address, null) { PasswordUnknown = true });
    }
}
