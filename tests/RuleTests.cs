/*
 * Covers the provider's refusal and failure rules by job family: create validation and repeated
 * creates, power changes under suspension, rebuild, plan and snapshot limits, connection checks
 * and paging, and answers from the HTTP layer that the plugin cannot use. Every class builds a
 * fresh TestPanel per test. Several tests assert afterwards that the instance or snapshot counts
 * are unchanged, which shows a refusal created or deleted nothing. Tests that need control over
 * HTTP answers pass an AnsweringHandler instead of VultrApiStandIn, which also lets them count
 * requests.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;
using Vultr.StandIn;
using static Renrelia.Hostpanel.Plugins.Vultr.Tests.TestPanel;

namespace Renrelia.Hostpanel.Plugins.Vultr.Tests;

public sealed class CreateRuleTests
{
    private readonly TestPanel _panel = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    [Fact]
    public async Task AnUnusableRequestIsRefusedBeforeAnythingIsCreated()
    {
        // Each case changes one field of an otherwise valid create: the name Web_3 instead of
        // web3, an SSH key of rsa AAAA, a backups option, a plan offered only in fra, and image
        // 159, which the image list leaves out.
        Assert.Equal(PanelRefusalReason.InvalidInstanceName, await Refusal(_panel.Creation("Web_3")));
        Assert.Equal(PanelRefusalReason.DeployFailed, await Refusal(_panel.Creation("web3", sshKey: "rsa AAAA")));
        Assert.Equal(PanelRefusalReason.DeployFailed,
            await Refusal(_panel.Creation("web3", options: new() { ["backups"] = "yes" })));
        Assert.Equal(PanelRefusalReason.UnknownPlan, await Refusal(_panel.Creation("web3", plan: "fra-only")));
        Assert.Equal(PanelRefusalReason.UnknownImage, await Refusal(_panel.Creation("web3", image: "159")));
        // Still three instances: every refusal happens before anything is created in the account.
        Assert.Equal(3, _panel.Api.Account.Instances.Count);
    }

    [Fact]
    public async Task AnEarlierCreateIsFoundByLabelOnlyWhenTheServiceOwnsIt()
    {
        // Labels web1 and web2 already exist; service 7 owns the web1 instance but not the web2
        // one.
        var owned = await _panel.Provider.CreateServerAsync(_panel.Creation("web1", serviceId: 7), _ct);
        var foreign = await _panel.Provider.CreateServerAsync(_panel.Creation("web2", serviceId: 7), _ct);

        Assert.Equal(PanelOutcome.AlreadyDone, owned.Outcome);
        // The existing instance comes back as AlreadyDone with PasswordUnknown set and no root
        // password.
        Assert.Equal((Web1, true, null), (owned.Value!.Reference, owned.Value.PasswordUnknown, owned.Value.RootPassword));
        // A label held by another service's instance is refused with the same reason as a
        // malformed name.
        Assert.Equal(PanelRefusalReason.InvalidInstanceName, foreign.Reason);
        Assert.Equal(3, _panel.Api.Account.Instances.Count);
    }

    private async Task<PanelRefusalReason?> Refusal(VirtualServerCreateContext context) =>
        (await _panel.Provider.CreateServerAsync(context, _ct)).Reason;
}

public sealed class PowerRuleTests
{
    private readonly TestPanel _panel = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    [Fact]
    public async Task SuspensionRefusesStartAndRebootButNotStop()
    {
        var web1 = _panel.Web1Service;
        await _panel.Provider.SuspendServerAsync(new(_panel.Server, web1.Service), _ct);
        // The instance is forced back to running after suspend halted it, so the refusals that
        // follow can only come from the suspension.
        _panel.Instance().PowerStatus = "running";

        Assert.Equal(PanelRefusalReason.ServiceSuspended, (await _panel.Provider.StartServerAsync(web1, _ct)).Reason);
        Assert.Equal(PanelRefusalReason.ServiceSuspended, (await _panel.Provider.RebootServerAsync(web1, _ct)).Reason);
        // Stop stays allowed while the service is suspended, and a second stop finds the instance
        // already stopped.
        Assert.Equal(PanelOutcome.Done, (await _panel.Provider.StopServerAsync(web1, _ct)).Outcome);
        Assert.Equal(PanelOutcome.AlreadyDone, (await _panel.Provider.StopServerAsync(web1, _ct)).Outcome);
    }

    [Fact]
    public async Task UnsuspendLeavesTheInstanceHaltedAndRebootRefusesIt()
    {
        var web1 = _panel.Web1Service;
        await _panel.Provider.SuspendServerAsync(new(_panel.Server, web1.Service), _ct);

        Assert.Equal(PanelOutcome.Done, (await _panel.Provider.UnsuspendServerAsync(web1, _ct)).Outcome);
        // Unsuspending does not power the instance back on.
        Assert.Equal("stopped", _panel.Instance().PowerStatus);
        // Rebooting a stopped instance is refused as InvalidState; it is not turned into a start.
        Assert.Equal(PanelRefusalReason.InvalidState, (await _panel.Provider.RebootServerAsync(web1, _ct)).Reason);
        Assert.Equal(PanelOutcome.Done, (await _panel.Provider.StartServerAsync(web1, _ct)).Outcome);
        Assert.Equal(PanelOutcome.AlreadyDone, (await _panel.Provider.StartServerAsync(web1, _ct)).Outcome);
    }

    [Fact]
    public async Task AnInstanceThatIsNotSettledRaises()
    {
        // Stopping Busy, addressed from service 8, throws rather than returning a result.
        var failure = await Assert.ThrowsAsync<VultrApiException>(() =>
            _panel.Provider.StopServerAsync(_panel.On(Busy, 8), _ct));

        Assert.Equal(VultrApiFailureKind.Unsettled, failure.Kind);
    }

    [Fact]
    public async Task AServiceWithoutAValidReferenceIsNotFoundWithNoRequest()
    {
        // Every request would get 200 OK with no body, so any request that was made would show in
        // the count.
        var handler = new AnsweringHandler(() => new HttpResponseMessage(HttpStatusCode.OK));
        var panel = new TestPanel(handler);

        // A null reference and a reference that is not a GUID, such as the label web1, both end as
        // NotFound.
        Assert.Equal(PanelOutcome.NotFound, (await panel.Provider.StartServerAsync(panel.On(null), _ct)).Outcome);
        Assert.Equal(PanelOutcome.NotFound, (await panel.Provider.StopServerAsync(panel.On("web1"), _ct)).Outcome);
        // Zero requests shows that the reference check runs before any HTTP call.
        Assert.Equal(0, handler.Requests);
    }
}

public sealed class ChangeRuleTests
{
    private readonly TestPanel _panel = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    [Fact]
    public async Task RebuildWithTheSameImageReinstallsAndAnUnknownImageIsRefused()
    {
        var service = _panel.Web1Service.Service;
        // 2136 is Web1's current image, so this rebuild reinstalls instead of being refused.
        var same = await _panel.Provider.RebuildServerAsync(new(_panel.Server, service, "2136"), _ct);
        var unknown = await _panel.Provider.RebuildServerAsync(new(_panel.Server, service, "9999"), _ct);

        Assert.Equal(PanelOutcome.Done, same.Outcome);
        Assert.False(string.IsNullOrEmpty(same.Value!.Value));
        Assert.Equal(2136, _panel.Instance().OsId);
        Assert.Equal(PanelRefusalReason.UnknownImage, unknown.Reason);
    }

    [Fact]
    public async Task ChangePlanRefusesASmallerDiskAndKnowsThePlanInPlace()
    {
        // small has a smaller disk than Web1's current plan, which is refused as DeployFailed;
        // medium is Web1's current plan, so nothing changes and the outcome is AlreadyDone.
        var smaller = await ChangePlan("small");
        var same = await ChangePlan("medium");

        Assert.Equal(PanelRefusalReason.DeployFailed, smaller.Reason);
        Assert.Equal(PanelOutcome.AlreadyDone, same.Outcome);
        Assert.Equal("medium", _panel.Instance().Plan);
    }

    [Fact]
    public async Task AnotherInstancesSnapshotIsNeitherRestoredNorDeletedAndABadNameIsRefused()
    {
        var service = _panel.Web1Service.Service;
        var restored = await _panel.Provider.RestoreSnapshotAsync(new(_panel.Server, service, ForeignSnapshot), _ct);
        var deleted = await _panel.Provider.DeleteSnapshotAsync(new(_panel.Server, service, ForeignSnapshot), _ct);
        // A name with a leading space fails validation.
        var named = await _panel.Provider.CreateSnapshotAsync(new(_panel.Server, service, " padded"), _ct);

        // Another instance's snapshot is reported NotFound for Web1, the same outcome as a
        // snapshot that does not exist.
        Assert.Equal((PanelOutcome.NotFound, PanelOutcome.NotFound), (restored.Outcome, deleted.Outcome));
        Assert.Equal(PanelRefusalReason.Validation, named.Reason);
        // Nothing was created, deleted or restored: there are still two snapshots and Web1 is
        // still on image 2136.
        Assert.Equal(2, _panel.Api.Account.Snapshots.Count);
        Assert.Equal(2136, _panel.Instance().OsId);
    }

    private Task<PanelActionResult> ChangePlan(string plan) => _panel.Provider.ChangePlanAsync(
        new(_panel.Server, _panel.Web1Service.Service, new VirtualServerPlan(plan, null, null, null)), _ct);
}

public sealed class AccountRuleTests
{
    private readonly TestPanel _panel = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    [Fact]
    public async Task TestConnectionTellsABadTokenFromAServerThatIsNotVultrs()
    {
        // Each with expression copies the connection and changes one field.
        var badToken = await _panel.Provider.TestServerConnectionAsync(new(_panel.Server with { ApiToken = "wrong" }), _ct);
        var elsewhere = await _panel.Provider.TestServerConnectionAsync(
            new(_panel.Server with { Hostname = "api.example.com" }), _ct);

        // A wrong token against the Vultr host is AuthenticationFailed, while a hostname other
        // than api.vultr.com is NotConfigured.
        Assert.Equal(PanelConnectionOutcome.AuthenticationFailed, badToken.Failure);
        Assert.Equal(PanelConnectionOutcome.NotConfigured, elsewhere.Failure);
    }

    [Fact]
    public async Task ListServersHandsBackTheNextCursorAndRefusesAMalformedOne()
    {
        var template = _panel.Instance(Web2);
        // Adds 120 instances to the three already there, 123 in all, copying Web2's plan and
        // region.
        for (var number = 0; number < 120; number++)
        {
            _panel.Api.Account.Instances.Add(new Instance
            {
                Id = Guid.NewGuid().ToString(), Label = $"extra{number}", Plan = template.Plan, Region = template.Region,
            });
        }

        var first = await _panel.Provider.ListServersAsync(new(_panel.Server, null), _ct);
        var second = await _panel.Provider.ListServersAsync(new(_panel.Server, first.NextCursor), _ct);
        var malformed = await _panel.Provider.ListServersAsync(new(_panel.Server, "page two"), _ct);

        // Pages hold 100 accounts: 123 = 100 + 23, and the last page carries no cursor.
        Assert.Equal((100, 23, null), (first.Accounts.Count, second.Accounts.Count, second.NextCursor));
        // extra119 coming last shows that insertion order holds across pages.
        Assert.Equal("extra119", second.Accounts[^1].Name);
        // A cursor the provider did not issue is refused as Validation.
        Assert.Equal(PanelRefusalReason.Validation, malformed.Reason);
    }
}

public sealed class SenderRuleTests
{
    private readonly CancellationToken _ct = CancellationToken.None;

    /// <summary>
    /// Each row answers every request the same way: a 302 redirect, a 200 with a body one byte over
    /// 4 MiB (4,194,305 bytes), or a 500. The plugin throws VultrApiException whose Kind and
    /// message name the problem.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Found, 0, VultrApiFailureKind.Unexpected, "redirect")]
    [InlineData(HttpStatusCode.OK, 4 * 1024 * 1024 + 1, VultrApiFailureKind.Unexpected, "larger than the plugin reads")]
    [InlineData(HttpStatusCode.InternalServerError, 0, VultrApiFailureKind.ServerError, "unexpected answer")]
    public async Task AnAnswerThePluginCannotUseRaises(HttpStatusCode status, int bodyBytes, VultrApiFailureKind kind,
        string problem)
    {
        var panel = new TestPanel(new AnsweringHandler(() =>
            new HttpResponseMessage(status) { Content = new ByteArrayContent(new byte[bodyBytes]) }));

        var failure = await Assert.ThrowsAsync<VultrApiException>(() =>
            panel.Provider.StartServerAsync(panel.Web1Service, _ct));

        Assert.Equal(kind, failure.Kind);
        Assert.Contains(problem, failure.Message);
    }

    [Fact]
    public async Task ANotFoundWhoseBodyAgreesIsNotFound()
    {
        var panel = new TestPanel();

        // A random GUID passes the local reference check and reaches VultrApiStandIn, whose
        // not-found answer becomes NotFound rather than an exception.
        var result = await panel.Provider.StartServerAsync(panel.On(Guid.NewGuid().ToString()), _ct);

        Assert.Equal(PanelOutcome.NotFound, result.Outcome);
    }
}
