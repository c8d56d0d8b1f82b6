namespace Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

/// <summary>
/// Server states start at 1; None is a named member, distinct from default zero.
/// </summary>
public enum VultrServerStatus
{
    None = 1,

    Locked,

    InstallingBooting,

    Ok,

    Unknown
}
