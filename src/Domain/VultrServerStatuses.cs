using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The correspondence between Vultr's instance state wording and the plugin's own states.</summary>
/// <remarks>
///   <para>Vultr labels what an instance is doing as none, locked, installingbooting or ok. Every
///   other wording is reported as <see cref="VultrServerStatus.Unknown" />.</para>
/// </remarks>
public static class VultrServerStatuses
{
    /// <summary>The wording that means no work is queued on the instance.</summary>
    public const string None = "none";

    /// <summary>The wording that means an operation currently has the instance.</summary>
    public const string Locked = "locked";

    /// <summary>The wording that means the platform is installing or starting the instance.</summary>
    public const string InstallingBooting = "installingbooting";

    /// <summary>The wording that means the instance is present, with no active problem reported.</summary>
    public const string Ok = "ok";

    /// <summary>Reads an instance's state from the wording Vultr gave it.</summary>
    public static VultrServerStatus Parse(string status) => status switch
    {
        None => VultrServerStatus.None,
        Locked => VultrServerStatus.Locked,
        InstallingBooting => VultrServerStatus.InstallingBooting,
        Ok => VultrServerStatus.Ok,
        _ => VultrServerStatus.Unknown
    };
}
