/*
 * Puts the provider's HTTP API behind IVultrApi: each method builds a VultrCall, sends it through
 * one shared VultrSender and turns the reply into domain values with VultrWireMapper. Collections
 * are read in full by ReadAllAsync, which follows the provider's cursor page by page.
 * FindPlanAsync and FindImageAsync read a whole list and then choose one entry with PickOne.
 * Changes that take time are sent first and then polled through VultrWaiter until the instance
 * shows the wanted state. A refused send is returned as a failed VultrResult, while a list that
 * never ends is thrown as a VultrApiException.
 */
using System.Globalization;
using System.Net.Http;
using Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure;

/// <summary>
/// Speaks to the provider. Only the client reaches the network: this class sends those
/// calls, reads their answers and turns them into values the rest of the module keeps
/// (<see cref="VultrResult"/>). Nothing above the client sees a wire type, an HTTP reply or
/// a status code - a refused call is a <see cref="VultrFailure"/>.
///
/// Every collection is read page by page, and a call that waits for the provider to finish
/// is answered only once the provider says so, because the provisioning service runs on the
/// answer.
///
/// Reached from the application layer only through <see cref="IVultrApi"/>.
/// </summary>
internal sealed class VultrApiClient : IVultrApi
{
    /// <summary>
    /// Every request goes through this sender, including the waiter's polls, so they all share one
    /// HttpClient, endpoint and set of limits.
    /// </summary>
    private readonly VultrSender _sender;
    private readonly VultrWaiter _waiter;

    public VultrApiClient(HttpClient http, VultrEndpoint endpoint, TimeProvider time,
        ILogger logger, VultrLimits limits)
    {
        _sender = new VultrSender(http, endpoint, logger, limits, time);
        // The waiter reads the instance through this class's own GetInstanceAsync, so each poll is
        // an ordinary GET sent through the same sender.
        _waiter = new VultrWaiter(GetInstanceAsync, time);
    }

    public async Task<VultrResult<VultrInstance>> GetInstanceAsync(Guid id, CancellationToken ct)
    {
        var call = VultrCall.Get(VultrOperations.GetInstance, VultrPaths.Instance(id));

        // The reply wraps the instance in an envelope, and the mapper reads its Instance member.
        var content = await _sender.SendAsync<VultrInstanceEnvelopeWire>(call, ct);
        if (content.Failure is { } refused)
        {
            return VultrResult<VultrInstance>.Fail(refused);
        }

        // Value is read with ! because a result without a Failure is treated as carrying a value,
        // here and in every method below.
        return VultrResult<VultrInstance>.Accept(VultrWireMapper.ToInstance(content.Value!.Instance));
    }

    public async Task<VultrResult<VultrBandwidth>> GetBandwidthAsync(Guid id, CancellationToken ct)
    {
        // Bandwidth is read under the instance's action path, not from a collection.
        var call = VultrCall.Get(VultrOperations.GetBandwidth, VultrPaths.InstanceAction(id, VultrPaths.Bandwidth));

        var content = await _sender.SendAsync<VultrBandwidthWire>(call, ct);
        if (content.Failure is { } refused)
        {
            return VultrResult<VultrBandwidth>.Fail(refused);
        }

        return VultrResult<VultrBandwidth>.Accept(VultrWireMapper.ToBandwidth(content.Value!));
    }

    public async Task<VultrResult<IReadOnlyList<VultrInstance>>> FindInstancesByLabelAsync(
        string label, CancellationToken ct)
    {
        // Every page is read with the label sent as a query value alongside the paging values, so
        // the answer is the whole filtered list.
        var found = await ReadAllAsync<VultrInstancesWire, VultrInstance>(VultrOperations.FindInstances, VultrPaths.Instances,
            [Pair(VultrQuery.Label, label)], VultrWireMapper.ToInstancePage, ct);
        if (found.Failure is { } refused)
        {
            return VultrResult<IReadOnlyList<VultrInstance>>.Fail(refused);
        }

        // The provider's label filter is approximate, so it is checked again here.
        return VultrResult<IReadOnlyList<VultrInstance>>
            .Accept(found.Value!.Where(instance => instance.Label == label).ToList());
    }

    /// <summary>
    /// Unlike ReadAllAsync, this returns a single page. A null cursor asks for the first page, and
    /// the caller passes the page's NextCursor back in to get the next one.
    /// </summary>
    public async Task<VultrResult<VultrPage<VultrInstance>>> ListInstancesAsync(string? cursor,
        CancellationToken ct)
    {
        var call = VultrCall.Get(VultrOperations.ListInstances, VultrPaths.Instances, PageQuery(cursor));

        var content = await _sender.SendAsync<VultrInstancesWire>(call, ct);
        return content.Failure is { } refused
            ? VultrResult<VultrPage<VultrInstance>>.Fail(refused)
            : VultrResult<VultrPage<VultrInstance>>.Accept(VultrWireMapper.ToInstancePage(content.Value!));
    }

    public async Task<VultrResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(string region, CancellationToken ct)
    {
        // The region is handed to the mapper for each page, and duplicates by Name are then
        // dropped. DistinctBy keeps the first plan seen with each name.
        var plans = await ReadAllAsync(VultrOperations.ListPlans, VultrPaths.Plans, Array.Empty<KeyValuePair<string, string>>(),
            (VultrPlansWire wire) => VultrWireMapper.ToPlanPage(wire, region), ct);

        return plans.Failure is { } refused
            ? VultrResult<IReadOnlyList<VirtualServerPlan>>.Fail(refused)
            : VultrResult<IReadOnlyList<VirtualServerPlan>>.Accept(
                plans.Value!.DistinctBy(plan => plan.Name).ToList());
    }

    public async Task<VultrResult<IReadOnlyList<VirtualServerLocation>>> ListLocationsAsync(CancellationToken ct)
    {
        var regions = await ReadAllAsync<VultrRegionsWire, VirtualServerLocation>(VultrOperations.ListRegions, VultrPaths.Regions,
            Array.Empty<KeyValuePair<string, string>>(), VultrWireMapper.ToLocationPage, ct);
        if (regions.Failure is { } refused)
        {
            return VultrResult<IReadOnlyList<VirtualServerLocation>>.Fail(refused);
        }

        // Plans are read a second time as raw wire records so that every region can be matched
        // against every plan. If this read fails, the whole answer fails even though the regions
        // were read.
        var plans = await ReadAllAsync<VultrPlansWire, VultrPlanWire>(VultrOperations.ListPlans, VultrPaths.Plans,
            Array.Empty<KeyValuePair<string, string>>(), VultrWireMapper.ToPlanWirePage, ct);
        if (plans.Failure is { } failed)
        {
            return VultrResult<IReadOnlyList<VirtualServerLocation>>.Fail(failed);
        }

        // For each distinct region, AvailablePlans holds the names of the plans that ToPlan maps
        // for that region's Id. OfType drops the nulls ToPlan gives for plans it does not map
        // there. For example, with two regions and three plans, a region that two of those plans
        // map for lists two names.
        return VultrResult<IReadOnlyList<VirtualServerLocation>>.Accept(regions.Value!
            .DistinctBy(location => location.Id)
            .Select(location => location with
            {
                AvailablePlans = plans.Value!
                    .Select(wire => VultrWireMapper.ToPlan(wire, location.Id))
                    .OfType<VirtualServerPlan>()
                    .Select(plan => plan.Name)
                    .Distinct(StringComparer.Ordinal)
                    .ToList()
            })
            .ToList());
    }

    public async Task<VultrResult<VirtualServerPlan>> FindPlanAsync(string region, string planId,
        CancellationToken ct)
    {
        // All plans of the region are read, so a missing planId comes back as NotFound rather than
        // as a refused call.
        var plans = await ListPlansAsync(region, ct);

        return PickOne(plans, plan => plan.Name == planId);
    }

    public async Task<VultrResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct)
    {
        var found = await ReadAllAsync<VultrSystemsWire, VirtualServerImage>(VultrOperations.ListSystems, VultrPaths.OperatingSystems,
            Array.Empty<KeyValuePair<string, string>>(), VultrWireMapper.ToImagePage, ct);

        return found.Failure is { } refused
            ? VultrResult<IReadOnlyList<VirtualServerImage>>.Fail(refused)
            : VultrResult<IReadOnlyList<VirtualServerImage>>.Accept(
                found.Value!.DistinctBy(image => image.Id).ToList());
    }

    public async Task<VultrResult<VirtualServerImage>> FindImageAsync(int osId, CancellationToken ct)
    {
        var images = await ListImagesAsync(ct);
        // The numeric osId is formatted the same way image Ids are, so the comparison below is a
        // plain string equality.
        var wanted = VultrSystemIds.Format(osId);

        return PickOne(images, image => image.Id == wanted);
    }

    public async Task<VultrResult<VultrCreatedInstance>> CreateInstanceAsync(VultrNewInstance instance,
        CancellationToken ct)
    {
        // User data is sent only when a key is given, otherwise the field stays null.
        var userData = instance.SshPublicKey is null
            ? null
            : VultrUserData.AuthorizeRootKey(instance.SshPublicKey);

        // The arguments are positional and follow the wire record's constructor order, which is
        // why Label appears twice. The tag carries the service id, and the Backups flag is turned
        // into the provider's option value.
        var body = new VultrCreateInstanceWire(
            instance.Region,
            instance.PlanId,
            instance.Label,
            instance.Label,
            instance.OsId,
            [VultrTags.ForService(instance.ServiceId)],
            instance.Options.Backups ? VultrProductOptions.BackupsEnabled : VultrProductOptions.BackupsDisabled,
            instance.Options.Ipv6,
            userData);

        var call = VultrCall.Post(VultrOperations.CreateInstance, VultrPaths.Instances, body);

        // The answer comes back as soon as the provider has the request, while the machine is
        // still being created. The service must not be told it exists until the machine is
        // running, so this call waits for that - and does not have an answer sooner.
        var reply = await _sender.SendAsync<VultrInstanceEnvelopeWire>(call, ct);
        if (reply.Failure is { } refused)
        {
            return VultrResult<VultrCreatedInstance>.Fail(refused);
        }

        var created = VultrWireMapper.ToInstance(reply.Value!.Instance);
        // The id comes from the creation reply, and polling goes on until IsReady holds or
        // CreateWait runs out.
        var ready = await _waiter.WaitForAsync(created.Id, VultrOperations.CreateInstance,
            current => current.IsReady, VultrPolling.CreateWait, ct);

        // The instance returned is the one the waiter last saw, while the password is read from
        // the creation reply.
        return VultrResult<VultrCreatedInstance>.Accept(new VultrCreatedInstance(
            ready.Require(VultrOperations.CreateInstance),
            VultrWireMapper.ToPassword(reply.Value!.Instance)));
    }

    public async Task<VultrResult> StartAsync(Guid id, CancellationToken ct)
    {
        // A start is only complete once a poll shows PowerStatus Running.
        var call = VultrCall.Post(VultrOperations.Start, VultrPaths.InstanceAction(id, VultrPaths.Start));

        return await RunAsync(call, id, instance => instance.PowerStatus == VultrPowerStatus.Running, ct);
    }

    public async Task<VultrResult> HaltAsync(Guid id, CancellationToken ct)
    {
        // A halt is only complete once a poll shows PowerStatus Stopped.
        var call = VultrCall.Post(VultrOperations.Halt, VultrPaths.InstanceAction(id, VultrPaths.Halt));

        return await RunAsync(call, id, instance => instance.PowerStatus == VultrPowerStatus.Stopped, ct);
    }

    public Task<VultrResult> RebootAsync(Guid id, CancellationToken ct)
    {
        // A reboot is not waited on, so the result is only the sender's answer to the request.
        var call = VultrCall.Post(VultrOperations.Reboot, VultrPaths.InstanceAction(id, VultrPaths.Reboot));

        return _sender.SendAsync(call, ct);
    }

    public async Task<VultrResult> DeleteInstanceAsync(Guid id, CancellationToken ct)
    {
        var call = VultrCall.Delete(VultrOperations.DeleteInstance, VultrPaths.Instance(id));

        // A refused delete is returned at once, before any waiting.
        var sent = await _sender.SendAsync(call, ct);
        if (sent.Failure is not null)
        {
            return sent;
        }

        // The waiter polls until the instance can no longer be read or ChangeWait runs out. In the
        // second case the delete is reported as Unfinished even though the provider accepted it.
        var gone = await _waiter.WaitUntilGoneAsync(id, VultrOperations.DeleteInstance, VultrPolling.ChangeWait, ct);
        return gone ? sent : VultrResult.Fail(VultrFailure.Unfinished);
    }

    public async Task<VultrResult> ChangePlanAsync(Guid id, string planId, CancellationToken ct)
    {
        var body = new VultrPlanChangeWire(planId);

        // The plan change is sent as a PATCH of the instance itself, not as an action under it.
        var call = VultrCall.Patch(VultrOperations.ChangePlan, VultrPaths.Instance(id), body);

        // The new plan id alone is not enough, because the instance must also be settled before
        // the change counts as done.
        return await RunAsync(call, id,
            instance => instance.PlanId == planId && instance.IsSettled, ct);
    }

    public Task<VultrResult<VultrRootPassword>> ReinstallAsync(Guid id, CancellationToken ct)
    {
        var call = VultrCall.Post(VultrOperations.Reinstall, VultrPaths.InstanceAction(id, VultrPaths.Reinstall));

        // The began predicate is given to the waiter as the sign that the reinstall has taken
        // effect, so a machine that still shows as ready is not mistaken for one that is already
        // back up.
        return RunForPasswordAsync(call, id, began: instance => !instance.IsReady,
            reached: instance => instance.IsReady, ct);
    }

    public Task<VultrResult<VultrRootPassword>> ChangeSystemAsync(Guid id, int osId, CancellationToken ct)
    {
        var body = new VultrSystemChangeWire(osId);

        var call = VultrCall.Patch(VultrOperations.ChangeSystem, VultrPaths.Instance(id), body);

        // The change has begun once the new osId shows or the machine stops being ready. It is
        // reached only when both the new osId and readiness hold.
        return RunForPasswordAsync(call, id, began: instance => instance.OsId == osId || !instance.IsReady,
            reached: instance => instance.OsId == osId && instance.IsReady, ct);
    }

    public async Task<VultrResult<IReadOnlyList<VultrSnapshot>>> ListSnapshotsAsync(CancellationToken ct)
    {
        // Snapshots are returned as read, across all pages, with no removal of duplicates.
        return await ReadAllAsync<VultrSnapshotsWire, VultrSnapshot>(VultrOperations.ListSnapshots, VultrPaths.Snapshots,
            Array.Empty<KeyValuePair<string, string>>(), VultrWireMapper.ToSnapshotPage, ct);
    }

    public Task<VultrResult> CreateSnapshotAsync(Guid id, string? description, CancellationToken ct)
    {
        // The instance id is formatted through VultrReferences before it goes into the body.
        var body = new VultrCreateSnapshotWire(VultrReferences.Format(id), description);

        // Creating a snapshot is not waited on, and the result is only the sender's answer.
        return _sender.SendAsync(VultrCall.Post(VultrOperations.CreateSnapshot, VultrPaths.Snapshots, body), ct);
    }

    public Task<VultrResult> DeleteSnapshotAsync(string snapshotId, CancellationToken ct)
    {
        var call = VultrCall.Delete(VultrOperations.DeleteSnapshot, VultrPaths.Snapshot(snapshotId));

        return _sender.SendAsync(call, ct);
    }

    public Task<VultrResult> RestoreSnapshotAsync(Guid id, string snapshotId, CancellationToken ct)
    {
        // A restore is not waited on either, and the snapshot id goes in the body.
        var call = VultrCall.Post(VultrOperations.RestoreSnapshot, VultrPaths.InstanceAction(id, VultrPaths.Restore),
            new VultrRestoreWire(snapshotId));

        return _sender.SendAsync(call, ct);
    }

    private static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);

    /// <summary>The page query of a collection, continued from <paramref name="cursor"/>.</summary>
    private static List<KeyValuePair<string, string>> PageQuery(string? cursor)
    {
        // Every page asks for PageSize items, and the invariant culture keeps the number's text
        // independent of the thread's culture.
        var query = new List<KeyValuePair<string, string>> { Pair(VultrQuery.PerPage, VultrPaging.PageSize.ToString(CultureInfo.InvariantCulture)) };

        // With no cursor, the query asks for the first page.
        if (cursor is not null)
        {
            query.Add(Pair(VultrQuery.Cursor, cursor));
        }

        return query;
    }

    /// <summary>The item that fits, or <see cref="VultrFailure.NotFound"/> when none does.</summary>
    private static VultrResult<T> PickOne<T>(VultrResult<IReadOnlyList<T>> list, Func<T, bool> match)
        where T : class
    {
        // A failed list passes its failure through unchanged.
        if (list.Failure is { } failed)
        {
            return VultrResult<T>.Fail(failed);
        }

        // The first match in list order wins. The lists given here have already had duplicates by
        // Name or Id removed.
        var item = list.Value!.FirstOrDefault(match);

        return item is null ? VultrResult<T>.Fail(VultrFailure.NotFound) : VultrResult<T>.Accept(item);
    }

    /// <summary>
    /// A collection of the provider, read page after page. The provider keeps going with a
    /// cursor until it has nothing left - a page cut off is a list without its ending, so
    /// it is never handed on as though it were everything there is.
    /// </summary>
    private async Task<VultrResult<IReadOnlyList<TItem>>> ReadAllAsync<TWire, TItem>(string operation,
        string path, IReadOnlyList<KeyValuePair<string, string>> filter, Func<TWire, VultrPage<TItem>> read,
        CancellationToken ct)
        where TWire : class
        where TItem : class
    {
        var items = new List<TItem>();
        string? cursor = null;

        // The guard counts the pages read so far, starting at one.
        for (var guard = 1; ; guard++)
        {
            // The filter values come first, followed by the page size and the cursor.
            var query = filter.Concat(PageQuery(cursor)).ToArray();

            var call = VultrCall.Get(operation, path, query);

            var content = await _sender.SendAsync<TWire>(call, ct);
            if (content.Failure is { } refused)
            {
                return VultrResult<IReadOnlyList<TItem>>.Fail(refused);
            }

            // The page's items are mapped and added to everything read so far.
            var page = read(content.Value!);
            items.AddRange(page.Items);

            // A null NextCursor is the provider's sign that nothing is left, and only then is the
            // collected list accepted.
            if (page.NextCursor is null)
            {
                return VultrResult<IReadOnlyList<TItem>>.Accept(items);
            }

            // A cursor that repeats would fetch the same page forever, and MaxPages caps the
            // count. For example, if MaxPages were 3 and the third page still had a next cursor,
            // this throws instead of returning a list without its end.
            if (page.NextCursor == cursor || guard >= VultrPaging.MaxPages)
            {
                throw new VultrApiException(VultrApiFailureKind.Unexpected, operation, "the list does not end");
            }

            cursor = page.NextCursor;
        }
    }

    /// <summary>
    /// Sends a change that takes a while and runs it until the instance has reached what
    /// was asked.
    /// </summary>
    private async Task<VultrResult> RunAsync(VultrCall call, Guid id,
        Func<VultrInstance, bool> reached, CancellationToken ct)
    {
        // A refused send is returned before any polling starts.
        var sent = await _sender.SendAsync(call, ct);
        if (sent.Failure is not null)
        {
            return sent;
        }

        // The call's own operation name is passed to the waiter, and ChangeWait bounds how long it
        // polls.
        var landed = await _waiter.WaitForAsync(id, call.Operation, reached, VultrPolling.ChangeWait, ct);

        // On success the send's result is returned. If the wanted state is never seen, the outcome
        // is Unfinished.
        return landed.IsReached
            ? sent
            : VultrResult.Fail(VultrFailure.Unfinished);
    }

    /// <summary>
    /// Sends a change that answers with a fresh password and waits for the machine to be
    /// back up afterwards.
    /// </summary>
    private async Task<VultrResult<VultrRootPassword>> RunForPasswordAsync(VultrCall call, Guid id,
        Func<VultrInstance, bool> began, Func<VultrInstance, bool> reached, CancellationToken ct)
    {
        // The reply is read as an instance envelope because the new password is only in this first
        // answer.
        var reply = await _sender.SendAsync<VultrInstanceEnvelopeWire>(call, ct);
        if (reply.Failure is { } refused)
        {
            return VultrResult<VultrRootPassword>.Fail(refused);
        }

        // Waiting for the machine to come back is the whole point of the operation.
        (await _waiter.WaitForAsync(id, call.Operation, began, reached, VultrPolling.ChangeWait, ct))
            .Require(call.Operation);

        // The password comes from the reply to the change, not from any instance the waiter read
        // while polling.
        return VultrResult<VultrRootPassword>.Accept(VultrWireMapper.ToPassword(reply.Value!.Instance));
    }
}
