using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The correspondence between Vultr's snapshot lifecycle wording and the plugin's own states.</summary>
public static class VultrSnapshotStatuses
{
    /// <summary>The wording that means the snapshot is still being taken.</summary>
    public const string Pending = "pending";

    /// <summary>The wording that means the snapshot has been taken.</summary>
    public const string Complete = "complete";

    /// <summary>Reads a snapshot's status from the lifecycle wording Vultr gave it.</summary>
    public static VultrSnapshotStatus Parse(string status) => status switch
    {
        Pending => VultrSnapshotStatus.Pending,
        Complete => VultrSnapshotStatus.Complete,
        _ => VultrSnapshotStatus.Unknown
    };
}
