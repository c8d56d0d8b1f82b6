using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>
/// Record equality compares Tags by reference, so two instances whose tag lists hold the same items
/// but are separate lists are not equal.
/// </summary>
public sealed record VultrInstance(
  Guid Id,
  string Label,
  VultrInstanceStatus Status,
  VultrPowerStatus PowerStatus,
  VultrServerStatus ServerStatus,
  string PlanId,
  int OsId,
  string Region,
  IReadOnlyList<string> Tags,
  string Ipv4Address,
  string Ipv6Address,
  long? MemoryBytes,
  long? DiskBytes,
  long? BandwidthBytes)
{
  public string Reference => VultrReferences.Format(Id);

  /// <summary>
  /// Power state is ignored, so a stopped active instance counts as settled; a server status of
  /// None also passes.
  /// </summary>
  public bool IsSettled =>
    Status is VultrInstanceStatus.Active
      && ServerStatus is VultrServerStatus.None or VultrServerStatus.Ok;

  /// <summary>
  /// Stricter than IsSettled: it also needs Running power, and a server status of None does not
  /// count.
  /// </summary>
  public bool IsReady =>
    Status is VultrInstanceStatus.Active
      && PowerStatus is VultrPowerStatus.Running
      && ServerStatus is VultrServerStatus.Ok;

  // Suspension wins over everything, a pending or busy instance reads as
  // installing; otherwise the power status decides, and anything else has
  // no power state.
  public global::Hostpanel.Sdk.Plugins.Enums.VirtualServerPowerState? PowerStateWhen(bool suspended) =>
    suspended || Status == VultrInstanceStatus.Suspended
      ? global::Hostpanel.Sdk.Plugins.Enums.VirtualServerPowerState.Suspended
      : Status is VultrInstanceStatus.Pending or VultrInstanceStatus.Resizing
          || ServerStatus is VultrServerStatus.InstallingBooting or VultrServerStatus.Locked
      ? global::Hostpanel.Sdk.Plugins.Enums.VirtualServerPowerState.Installing
      : PowerStatus switch
      {
        VultrPowerStatus.Running => global::Hostpanel.Sdk.Plugins.Enums.VirtualServerPowerState.On,
        VultrPowerStatus.Stopped => global::Hostpanel.Sdk.Plugins.Enums.VirtualServerPowerState.Off,
        _ => null,
      };
}

/// <summary>
/// The exact text Vultr answers with for an instance's status.
/// </summary>
public static class VultrInstanceStatuses
{
  /// <summary>
  /// Parse matches these texts exactly and case-sensitively, so "Active" parses as Unknown.
  /// </summary>
  public const string Active = "active";

  public const string Pending = "pending";

  public const string Suspended = "suspended";

  public const string Resizing = "resizing";

  /// <summary>
  /// Maps the status text to the enum; any other text is
  /// <c>Unknown</c>.
  /// </summary>
  public static VultrInstanceStatus Parse(string status) => status switch
  {
    Active => VultrInstanceStatus.Active,
    Pending => VultrInstanceStatus.Pending,
    Suspended => VultrInstanceStatus.Suspended,
    Resizing => VultrInstanceStatus.Resizing,
    _ => VultrInstanceStatus.Unknown,
  };
}
