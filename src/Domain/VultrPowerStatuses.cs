using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The correspondence between Vultr's instance power wording and the plugin's own states.</summary>
/// <remarks>
///   <para>Vultr labels an instance's power as <c>running</c> or <c>stopped</c>. Every other
///   wording is reported as <see cref="VultrPowerStatus.Unknown" />.</para>
/// </remarks>
public static class VultrPowerStatuses
{
    /// <summary>The wording that means the instance is on.</summary>
    public const string Running = "running";

    /// <summary>The wording that means the instance is stopped.</summary>
    public const string Stopped = "stopped";

    /// <summary>Reads an instance's power from the wording Vultr gave it.</summary>
    public static VultrPowerStatus Parse(string status) => status switch
    {
        Running => VultrPowerStatus.Running,
        Stopped => VultrPowerStatus.Stopped,
        _ => VultrPowerStatus.Unknown
    };
}
