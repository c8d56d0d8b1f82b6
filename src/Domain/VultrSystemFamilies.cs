namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The installation families a Vultr system may belong to.</summary>
/// <remarks>
///   <para>The families listed here cannot be chosen as a product's system; every other family can.</para>
/// </remarks>
public static class VultrSystemFamilies
{
    /// <summary>The family that names an ISO image.</summary>
    public const string Iso = "iso";

    /// <summary>The family of an instance's own snapshots.</summary>
    public const string Snapshot = "snapshot";

    /// <summary>The family of system-created backups.</summary>
    public const string Backup = "backup";

    /// <summary>The family of one-click applications.</summary>
    public const string Application = "application";

    /// <summary>Reports whether an administrator may choose a system of <paramref name="family"/> to
    ///   install — any family except the ISO, snapshot, backup and application families.</summary>
    public static bool IsInstallable(string family) =>
        family is not (Iso or Snapshot or Backup or Application);
}
