/*
 * Exposes Vultr virtual-server operations to the host panel, sending every public operation
 * through one gate. Each method passes its server connection to OnAccountAsync, which tries to
 * build a VultrEndpoint from it. If that fails, the caller's preset refusal or failure result is
 * returned and no API client is made. Otherwise a fresh VultrApiClient is built for that single
 * call and handed to the matching power, lifecycle, read or snapshot object. Those four objects
 * share one VultrMarkStore over the plugin store, and the read operations and every client share
 * one TimeProvider.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Infrastructure;
using Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Storage;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
namespace Renrelia.Hostpanel.Plugins.Vultr.Application;

/// <summary>
/// Vultr provisioning for virtual servers, with marks held in the plugin data store.
/// Each call is handed to the power, lifecycle, read or snapshot operations.
/// </summary>
public sealed class VultrProvisioningProvider : ProvisioningProviderBase,
    IVirtualServerListPlugin, IVirtualServerPlugin, IProvisioningPlugin,
    IVirtualServerLocationPlugin, IVirtualServerSnapshotPlugin
{
    /// <summary>
    /// Passed to the base constructor as this plugin's id.
    /// </summary>
    public const string PluginId = "vultr";

    /// <summary>
    /// Asked for a new client in OnAccountAsync on every operation, so no client is kept between
    /// calls.
    /// </summary>
    private readonly IPanelTransport _transport;
    /// <summary>
    /// The same clock goes to the read operations and to every API client, so tests can fix time
    /// for both through the internal constructor.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly VultrPowerOperations _power;
    private readonly VultrLifecycleOperations _lifecycle;
    private readonly VultrReadOperations _reads;
    private readonly VultrSnapshotOperations _snapshots;

    /// <summary>
    /// Public entry point; it uses the system clock and defers all setup to the internal
    /// constructor.
    /// </summary>
    public VultrProvisioningProvider(IConfiguration configuration, ILogger<VultrProvisioningProvider> logger,
        IPanelTransport transport, IPluginStore store)
        : this(configuration, logger, transport, store, TimeProvider.System) { }

    internal VultrProvisioningProvider(IConfiguration configuration, ILogger<VultrProvisioningProvider> logger,
        IPanelTransport transport, IPluginStore store, TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _time = time;
        // One mark store is built here and given to all four operation groups, so marks written by
        // one group are visible to the others.
        var marks = new VultrMarkStore(store);
        _power = new VultrPowerOperations(logger, marks);
        _lifecycle = new VultrLifecycleOperations(logger, marks);
        _reads = new VultrReadOperations(time, marks);
        _snapshots = new VultrSnapshotOperations(logger, marks);
    }

    /// <summary>
    /// The location is the trimmed request value when one is given, else the configured region. For
    /// example, " ewr " becomes "ewr" and null falls back to configuration. A blank "   " trims to
    /// an empty string, which is not null, so the configured region is not used. If neither is set,
    /// null reaches CreateAsync.
    /// </summary>
    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(
        VirtualServerCreateContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<VirtualServerInstance>(),
            api => _lifecycle.CreateAsync(api, context, context.LocationId?.Trim() ?? ConfiguredRegion(), ct));

    /// <summary>
    /// Power operations receive only the service from the context, not the whole context.
    /// </summary>
    public Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _power.StartAsync(api, context.Service, ct));

    public Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _power.StopAsync(api, context.Service, ct));

    public Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _power.RebootAsync(api, context.Service, ct));

    /// <summary>
    /// Only the Service of the suspend context is forwarded; its other members are not passed on.
    /// </summary>
    public Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _power.SuspendAsync(api, context.Service, ct));

    public Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _power.UnsuspendAsync(api, context.Service, ct));

    /// <summary>
    /// Termination goes to the lifecycle operations, not the power operations, though it takes the
    /// same service argument.
    /// </summary>
    public Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _lifecycle.TerminateAsync(api, context.Service, ct));

    /// <summary>
    /// Rebuild and root-password reset return a password value, so a bad endpoint yields a typed
    /// refusal instead of an action result.
    /// </summary>
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(
        VirtualServerRebuildContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<VirtualServerRootPassword>(),
            api => _lifecycle.RebuildAsync(api, context, ct));

    public Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _lifecycle.ChangePlanAsync(api, context, ct));

    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<VirtualServerRootPassword>(),
            api => _lifecycle.ResetRootPasswordAsync(api, context, ct));

    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<VirtualServerConsole>(),
            api => _reads.ConsoleAsync(api, context.Service, ct));

    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<VirtualServerUsage>(),
            api => _reads.UsageAsync(api, context.Service, ct));

    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<IReadOnlyList<VirtualServerImage>>(),
            api => _reads.ListImagesAsync(api, ct));

    public Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<IReadOnlyList<VirtualServerLocation>>(),
            api => _reads.ListLocationsAsync(api, ct));

    /// <summary>
    /// Plans are listed for the configured region only. No location comes from the catalog context,
    /// and the region may be null.
    /// </summary>
    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<IReadOnlyList<VirtualServerPlan>>(),
            api => _reads.ListPlansAsync(api, ConfiguredRegion(), ct));

    /// <summary>
    /// An unusable endpoint reports NotConfigured as a failed connection test rather than a
    /// refusal. This lets the panel tell missing setup apart from an unsupported call.
    /// </summary>
    public Task<PanelConnectionTestResult> TestServerConnectionAsync(
        PanelTestConnectionContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotConfigured),
            api => _reads.TestConnectionAsync(api, ct));

    /// <summary>
    /// The caller's cursor is passed straight through, so paging state lives with the panel and not
    /// here.
    /// </summary>
    public Task<PanelAccountListResult> ListServersAsync(
        PanelListAccountsContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            PanelAccountListResult.Refused(PanelRefusalReason.UnsupportedPanelOperation),
            api => _reads.ListServersAsync(api, context.Cursor, ct));

    /// <summary>
    /// Snapshot listing takes only the service; create, restore and delete below take their full
    /// restore-point contexts.
    /// </summary>
    public Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListSnapshotsAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(
            context.Server,
            Denied<IReadOnlyList<VirtualServerRestorePoint>>(),
            api => _snapshots.ListAsync(api, context.Service, ct));

    public Task<PanelActionResult> CreateSnapshotAsync(VirtualServerRestorePointCreateContext context,
        CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _snapshots.CreateAsync(api, context, ct));

    public Task<PanelActionResult> RestoreSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _snapshots.RestoreAsync(api, context, ct));

    public Task<PanelActionResult> DeleteSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(),
            api => _snapshots.DeleteAsync(api, context, ct));

    /// <summary>
    /// Builds a new action refusal with UnsupportedPanelOperation on each call. Every action method
    /// uses it when the endpoint cannot be made.
    /// </summary>
    private static PanelActionResult DeniedAction() =>
        PanelActionResult.Refused(PanelRefusalReason.UnsupportedPanelOperation);

    /// <summary>
    /// The same UnsupportedPanelOperation refusal, typed for methods that return a value.
    /// </summary>
    private static ValueResult<T, PanelRefusalReason> Denied<T>() where T : class =>
        ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.UnsupportedPanelOperation);

    /// <summary>
    /// Returns null when the region key is absent. A whitespace-only setting becomes an empty
    /// string, not null.
    /// </summary>
    private string? ConfiguredRegion() => GetConfig(VultrConfigKeys.Region)?.Trim();

    /// <summary>
    /// The fallback result is built by each caller before this runs, even when the endpoint turns
    /// out valid. The task from run is returned without awaiting, so its exceptions reach the
    /// caller unchanged.
    /// </summary>
    private Task<TResult> OnAccountAsync<TResult>(PanelServerConnection server, TResult unusable,
        Func<IVultrApi, Task<TResult>> run)
    {
        // A null endpoint means this server connection cannot address the Vultr API, and no client
        // is created.
        var endpoint = VultrEndpoint.TryCreate(server);
        if (endpoint is null) return Task.FromResult(unusable);

        // Each call gets its own client, built from the transport's new client, the endpoint, the
        // shared clock, the base logger and the default limits.
        return run(new VultrApiClient(_transport.CreateClient(), endpoint, _time, Logger, VultrLimits.Default));
    }
}
