/*
 * Drives each provisioning job of VultrProvisioningProvider once and checks two things: the result
 * the panel receives, and the instance or snapshot records left in the VultrApiStandIn account.
 * xUnit builds a new class instance for every test, so each test gets its own TestPanel and
 * account, and changes such as deleting or re-planning web1 never reach another test. Most jobs
 * act on Web1Service, which is service 7 owning the Web1 instance. The tests read state back
 * through TestPanel.Instance, or, for the panel-side suspension status, through ListServersAsync
 * via StatusOfWeb1.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Vultr.StandIn;
using static Renrelia.Hostpanel.Plugins.Vultr.Tests.TestPanel;

namespace Renrelia.Hostpanel.Plugins.Vultr.Tests;

/// <summary>One test a job, each checking its outcome on the Vultr stand-in's state.</summary>
public sealed class JobTests
{
    /// <summary>
    /// A fresh panel reloads account.json, so every test starts from the same three instances and
    /// two snapshots.
    /// </summary>
    private readonly TestPanel _panel = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    [Fact]
    public async Task TestConnectionCountsTheInstances()
    {
        var result = await _panel.Provider.TestServerConnectionAsync(new(_panel.Server), _ct);

        Assert.True(result.IsConnected);
        // AccountCount is the number of instances in the account, which is three: Web1, Web2 and
        // Busy.
        Assert.Equal(3, result.AccountCount);
    }

    [Fact]
    public async Task ListServersShowsEveryInstanceWithItsPlan()
    {
        var result = await _panel.Provider.ListServersAsync(new(_panel.Server, null), _ct);

        // Assert.Equal compares sequences element by element, so this also pins the listing order
        // to Web1, Web2, Busy.
        Assert.Equal([Web1, Web2, Busy], result.Accounts.Select(account => account.ProvisioningRef));
        Assert.All(result.Accounts, account => Assert.Equal("medium", account.Package));
    }

    [Fact]
    public async Task ListImagesLeavesOutWhatCannotBeInstalled()
    {
        var result = await _panel.Provider.ListImagesAsync(new(_panel.Server), _ct);

        // Images the provider drops as not installable are absent; 2136 and 1743 remain, in that
        // order, and image 159 is missing, which is why CreateRuleTests sees it refused as
        // UnknownImage.
        Assert.Equal(["2136", "1743"], result.Value!.Select(image => image.Id));
    }

    [Fact]
    public async Task ListLocationsNamesThePlansOfEachRegion()
    {
        var result = await _panel.Provider.ListLocationsAsync(new(_panel.Server), _ct);

        // Each location lists the plans offered in its region; fra-only appears only under fra, so
        // a create with it in the configured ewr region is refused as UnknownPlan.
        Assert.Equal(["small", "medium", "large"], result.Value!.Single(location => location.Id == "ewr").AvailablePlans);
        Assert.Equal(["medium", "fra-only"], result.Value!.Single(location => location.Id == "fra").AvailablePlans);
    }

    [Fact]
    public async Task ListPlansKeepsTheConfiguredRegion()
    {
        // The plans come from the configured vultr:region of ewr, which is why fra-only is not
        // among them.
        var result = await _panel.Provider.ListPlansAsync(new(_panel.Server), _ct);

        Assert.Equal(["small", "medium", "large"], result.Value!.Select(plan => plan.Name));
        // Disk sizes come back in bytes: the first plan, small, gives 10 × 1024³ = 10,737,418,240.
        Assert.Equal(10L * 1024 * 1024 * 1024, result.Value![0].DiskBytes);
    }

    [Fact]
    public async Task CreateServerBuildsARunningInstanceTaggedForTheService()
    {
        // Creation defaults to service 12, plan large and image 1743; the region is not part of
        // the request.
        var result = await _panel.Provider.CreateServerAsync(_panel.Creation("web3"), _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        var created = _panel.Instance(result.Value!.Reference);
        // Region ewr comes from the vultr:region setting that TestPanel configures.
        Assert.Equal(("web3", "large", 1743, "ewr", "running"),
            (created.Label, created.Plan, created.OsId, created.Region, created.PowerStatus));
        // This tag ties the instance to service 12; a later create reusing the label is accepted
        // as AlreadyDone only for the service that owns it.
        Assert.Contains("hostpanel-service-12", created.Tags);
        Assert.Equal(created.MainIp, result.Value.Ipv4Address);
        // A fresh create returns a root password, unlike the AlreadyDone path, where the password
        // is null and PasswordUnknown is set.
        Assert.False(string.IsNullOrEmpty(result.Value.RootPassword));
    }

    [Fact]
    public async Task StartPowersTheInstanceOn()
    {
        // Web1 is stopped first so that start has real work to do instead of reporting
        // AlreadyDone.
        _panel.Instance().PowerStatus = "stopped";

        var result = await _panel.Provider.StartServerAsync(_panel.Web1Service, _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        Assert.Equal("running", _panel.Instance().PowerStatus);
    }

    [Fact]
    public async Task StopHaltsTheInstance()
    {
        var result = await _panel.Provider.StopServerAsync(_panel.Web1Service, _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        Assert.Equal("stopped", _panel.Instance().PowerStatus);
    }

    [Fact]
    public async Task RebootSendsTheInstanceThroughARestart()
    {
        var result = await _panel.Provider.RebootServerAsync(_panel.Web1Service, _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // Reboot is checked through ServerStatus, which reads locked afterwards, rather than
        // through PowerStatus.
        Assert.Equal("locked", _panel.Instance().ServerStatus);
    }

    [Fact]
    public async Task SuspendHaltsTheInstanceAndMarksTheServiceSuspended()
    {
        // Suspend takes a plain server-and-service context, not a PanelAccountContext like start
        // and stop.
        var result = await _panel.Provider.SuspendServerAsync(new(_panel.Server, _panel.Web1Service.Service), _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        Assert.Equal("stopped", _panel.Instance().PowerStatus);
        // Suspension is observed as the panel status in the server listing, not as a field on the
        // instance.
        Assert.Equal(PanelAccountStatus.Suspended, await StatusOfWeb1());
    }

    [Fact]
    public async Task UnsuspendClearsTheSuspension()
    {
        // Suspend first so that unsuspend has a suspension to clear.
        await _panel.Provider.SuspendServerAsync(new(_panel.Server, _panel.Web1Service.Service), _ct);

        var result = await _panel.Provider.UnsuspendServerAsync(_panel.Web1Service, _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        Assert.Equal(PanelAccountStatus.Active, await StatusOfWeb1());
    }

    [Fact]
    public async Task TerminateDeletesTheInstance()
    {
        var result = await _panel.Provider.TerminateServerAsync(new(_panel.Server, _panel.Web1Service.Service), _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        Assert.DoesNotContain(_panel.Api.Account.Instances, instance => instance.Id == Web1);
    }

    [Fact]
    public async Task RebuildWithAnotherImageChangesTheSystem()
    {
        var result = await _panel.Provider.RebuildServerAsync(new(_panel.Server, _panel.Web1Service.Service, "1743"), _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // A rebuild hands back a new, non-empty password in Value.
        Assert.False(string.IsNullOrEmpty(result.Value!.Value));
        Assert.Equal(1743, _panel.Instance().OsId);
    }

    [Fact]
    public async Task ChangePlanMovesTheInstanceToThePlan()
    {
        var result = await _panel.Provider.ChangePlanAsync(
            new(_panel.Server, _panel.Web1Service.Service, new VirtualServerPlan("large", null, null, null)), _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // Moving to large also leaves the instance's Disk at 80.
        Assert.Equal(("large", 80L), (_panel.Instance().Plan, _panel.Instance().Disk));
    }

    [Fact]
    public async Task ResetRootPasswordIsNotSupportedOnceTheInstanceIsFound()
    {
        var found = await _panel.Provider.ResetRootPasswordAsync(new(_panel.Server, _panel.Web1Service.Service), _ct);
        // Service 7 with a random reference points at no instance, so this call ends at the
        // lookup.
        var missing = await _panel.Provider.ResetRootPasswordAsync(
            new(_panel.Server, new PanelService(7, Guid.NewGuid().ToString())), _ct);

        // NotSupported is reported only after the instance has been found; a missing instance is
        // NotFound first.
        Assert.Equal((PanelOutcome.NotSupported, PanelOutcome.NotFound), (found.Outcome, missing.Outcome));
    }

    [Fact]
    public async Task ConsoleSessionIsNotSupportedOnceTheInstanceIsFound()
    {
        var found = await _panel.Provider.CreateConsoleSessionAsync(_panel.Web1Service, _ct);
        // On builds a context for service 7 with a random reference that matches no instance.
        var missing = await _panel.Provider.CreateConsoleSessionAsync(_panel.On(Guid.NewGuid().ToString()), _ct);

        Assert.Equal((PanelOutcome.NotSupported, PanelOutcome.NotFound), (found.Outcome, missing.Outcome));
    }

    [Fact]
    public async Task UsageSumsTheOutgoingTrafficOfTheCurrentUtcMonthOnly()
    {
        // The window is the current UTC calendar month, so a day just before the first of the
        // month must not count.
        var month = DateOnly.FromDateTime(DateTime.UtcNow);
        var first = new DateOnly(month.Year, month.Month, 1);
        // Keys are yyyy-MM-dd dates. Incoming bytes are ignored and the previous month's 5000 is
        // excluded, so only the 700 outgoing bytes of the first of the month are summed.
        _panel.Instance().Bandwidth = new()
        {
            [first.ToString("yyyy-MM-dd")] = new Traffic { IncomingBytes = 1, OutgoingBytes = 700 },
            [first.AddDays(-1).ToString("yyyy-MM-dd")] = new Traffic { OutgoingBytes = 5000 },
        };

        var result = await _panel.Provider.GetServerUsageAsync(_panel.Web1Service, _ct);

        Assert.Equal(700, result.Value!.BandwidthUsedBytes);
        Assert.Equal(VirtualServerPowerState.On, result.Value.PowerState);
        // Memory is reported in bytes: 1024³ = 1,073,741,824 for Web1.
        Assert.Equal(1024L * 1024 * 1024, result.Value.MemoryTotalBytes);
    }

    [Fact]
    public async Task ListSnapshotsShowsOnlyTheInstancesOwn()
    {
        var result = await _panel.Provider.ListSnapshotsAsync(_panel.Web1Service, _ct);

        // Of the account's two snapshots, only OwnSnapshot belongs to Web1; ForeignSnapshot is
        // left out.
        var point = Assert.Single(result.Value!);
        Assert.Equal((OwnSnapshot, "before", 1000L, true), (point.Id, point.Name, point.SizeBytes, point.IsComplete));
    }

    [Fact]
    public async Task CreateSnapshotTakesOneUnderTheInstancesDescription()
    {
        var result = await _panel.Provider.CreateSnapshotAsync(
            new(_panel.Server, _panel.Web1Service.Service, "nightly"), _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // The description is hostpanel-, then the instance id, a dash and the requested name.
        Assert.Contains(_panel.Api.Account.Snapshots, snapshot => snapshot.Description == $"hostpanel-{Web1}-nightly");
    }

    [Fact]
    public async Task RestoreSnapshotPutsItsSystemBack()
    {
        var result = await _panel.Provider.RestoreSnapshotAsync(
            new(_panel.Server, _panel.Web1Service.Service, OwnSnapshot), _ct);
        // Usage is read right after the restore, while the instance is reinstalling.
        var usage = await _panel.Provider.GetServerUsageAsync(_panel.Web1Service, _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        Assert.Equal(VirtualServerPowerState.Installing, usage.Value!.PowerState);
        // The restore moves OsId from Web1's starting image 2136 to 1743, while ServerStatus reads
        // ok.
        Assert.Equal((1743, "ok"), (_panel.Instance().OsId, _panel.Instance().ServerStatus));
    }

    [Fact]
    public async Task DeleteSnapshotRemovesIt()
    {
        var result = await _panel.Provider.DeleteSnapshotAsync(
            new(_panel.Server, _panel.Web1Service.Service, OwnSnapshot), _ct);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        Assert.DoesNotContain(_panel.Api.Account.Snapshots, snapshot => snapshot.Id == OwnSnapshot);
    }

    /// <summary>
    /// Reads Web1's panel status from the first listing page; Single throws if Web1 is missing or
    /// listed twice.
    /// </summary>
    private async Task<PanelAccountStatus> StatusOfWeb1() =>
        (await _panel.Provider.ListServersAsync(new(_panel.Server, null), _ct)).Accounts
        .Single(account => account.ProvisioningRef == Web1).Status;
}
