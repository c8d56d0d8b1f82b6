// Stand-in for the hosting panel's SDK: the virtual-server values, contexts and plug-in interfaces.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

/// <summary>A plan, named by the id the provider knows it under.</summary>
public sealed record VirtualServerPlan(string Name, int? VcpuCount, long? MemoryBytes, long? DiskBytes);

public sealed record VirtualServerImage(string Id, string Name);

public sealed record VirtualServerLocation(string Id, string Name, string? Country, string City,
    IReadOnlyList<string>? AvailablePlans)
{
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"Id = {Id}, Name = {Name}, Country = {Country}, City = {City}, ")
            .Append($"AvailablePlans = {Printed.Of(AvailablePlans)}");
        return true;
    }
}

public sealed record VirtualServerInstance(string Reference, string? Ipv4Address, string? Ipv6Address,
    string? RootPassword)
{
    /// <summary>The server stands, but its root password could not be handed back.</summary>
    public bool PasswordUnknown { get; init; }
}

public sealed record VirtualServerRootPassword(string Value);

public sealed record VirtualServerUsage(VirtualServerPowerState? PowerState, double? CpuPercent,
    long? MemoryUsedBytes, long? MemoryTotalBytes, long? DiskUsedBytes, long? DiskTotalBytes,
    long? BandwidthUsedBytes, long? BandwidthTotalBytes, DateTimeOffset MeasuredAt);

public sealed record VirtualServerConsole;

public sealed record VirtualServerRestorePoint(string Id, string Name, DateTimeOffset? CreatedAt, long? SizeBytes,
    bool IsComplete);

public sealed record VirtualServerCreateContext(PanelServerConnection Server, PanelService Service, string Name,
    VirtualServerPlan Plan, string ImageId, string? LocationId, string? SshPublicKey,
    IReadOnlyDictionary<string, string> ProductOptions);

public sealed record VirtualServerRebuildContext(PanelServerConnection Server, PanelService Service, string ImageId);

public sealed record VirtualServerCatalogContext(PanelServerConnection Server);

public sealed record VirtualServerRestorePointCreateContext(PanelServerConnection Server, PanelService Service,
    string Name);

public sealed record VirtualServerRestorePointContext(PanelServerConnection Server, PanelService Service,
    string RestorePointId);

/// <summary>The life of one virtual server.</summary>
public interface IVirtualServerPlugin
{
    Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(
        VirtualServerCreateContext context, CancellationToken ct);

    Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(
        VirtualServerRebuildContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(
        PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(
        PanelAccountContext context, CancellationToken ct);
}

/// <summary>The server's servers and catalogue.</summary>
public interface IVirtualServerListPlugin
{
    Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        VirtualServerCatalogContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        VirtualServerCatalogContext context, CancellationToken ct);
}

public interface IVirtualServerLocationPlugin
{
    Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        VirtualServerCatalogContext context, CancellationToken ct);
}

public interface IVirtualServerSnapshotPlugin
{
    Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListSnapshotsAsync(
        PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> CreateSnapshotAsync(VirtualServerRestorePointCreateContext context, CancellationToken ct);

    Task<PanelActionResult> RestoreSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct);

    Task<PanelActionResult> DeleteSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct);
}
