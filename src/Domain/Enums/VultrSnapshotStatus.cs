/*
 * Snapshot states are numbered from 1, ending with Unknown; zero is unnamed.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

public enum VultrSnapshotStatus
{
    Pending = 1,

    Complete,

    Unknown
}
