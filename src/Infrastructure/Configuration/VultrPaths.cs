namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;

using System;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>Where everything lives on the vendor side. One place, because a typo in a path fails as a 404.</summary>
public static class VultrPaths
{
    public const string Version = "v2";

    public const string Instances = "instances";

    public const string Plans = "plans";

    public const string Regions = "regions";

    public const string OperatingSystems = "os";

    public const string Start = "start";

    public const string Halt = "halt";

    public const string Reboot = "reboot";

    public const string Reinstall = "reinstall";

    public const string Bandwidth = "bandwidth";

    public const string Snapshots = "snapshots";

    public const string Restore = "restore";

    /// <summary>
    /// The identifier is escaped so a '/' or '?' in it stays within one path segment, e.g. "a/b"
    /// becomes "a%2Fb".
    /// </summary>
    public static string Snapshot(string id) => $"{Snapshots}/{Uri.EscapeDataString(id)}";

    /// <summary>The path of an instance, from its identifier.</summary>
    public static string Instance(Guid id) => $"{Instances}/{VultrReferences.Format(id)}";

    /// <summary>
    /// The action is inserted unescaped, so pass one of the constants above.
    /// </summary>
    public static string InstanceAction(Guid id, string action) => $"{Instance(id)}/{action}";
}
