// Stand-in for the hosting panel's SDK: the service, its server connection, the contexts of the
// generic provisioning calls and their action result.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The panel's service row: its id and the reference the plug-in gave it.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

/// <summary>The server a product is provisioned on, as the panel's administrator set it up.</summary>
public sealed record PanelServerConnection(string Hostname, int? Port, bool UseSsl, string ApiToken);

/// <summary>One account on the server, as the panel imports it.</summary>
public sealed record PanelAccount(string ProvisioningRef, string Name, PanelAccountStatus Status, string Package,
    string? Username);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service,
    VirtualServerPlan Package);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelListAccountsContext(PanelServerConnection Server, string? Cursor);

public sealed record PanelActionResult(PanelOutcome Outcome, PanelRefusalReason? Reason)
{
    public static PanelActionResult Done() => new(PanelOutcome.Done, null);

    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone, null);

    public static PanelActionResult NotFound() => new(PanelOutcome.NotFound, null);

    public static PanelActionResult Pending() => new(PanelOutcome.Pending, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}

/// <summary>The calls every provisioning plug-in answers.</summary>
public interface IProvisioningPlugin
{
    Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);

    Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct);

    Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct);
}
