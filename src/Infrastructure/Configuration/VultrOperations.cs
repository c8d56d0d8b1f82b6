/*
 * Holds readable operation names as lowercase phrases with spaces, roughly one for each IVultrApi
 * call. FindPlanAsync and FindImageAsync have no entry of their own. Location and image listing
 * appear as regions and operating systems.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;

public static class VultrOperations
{
    public const string GetInstance = "get instance";

    public const string FindInstances = "find instances";

    public const string ListInstances = "list instances";

    public const string ListPlans = "list plans";

    /// <summary>
    /// Name for the location listing, worded as regions.
    /// </summary>
    public const string ListRegions = "list regions";

    /// <summary>
    /// Name for the image listing, worded as operating systems.
    /// </summary>
    public const string ListSystems = "list operating systems";

    public const string CreateInstance = "create instance";

    public const string DeleteInstance = "delete instance";

    public const string GetBandwidth = "get bandwidth";

    public const string Start = "start";

    public const string Halt = "halt";

    public const string Reboot = "reboot";

    public const string ChangePlan = "change plan";

    public const string Reinstall = "reinstall";

    public const string ChangeSystem = "change system";

    public const string ListSnapshots = "list snapshots";

    public const string CreateSnapshot = "create snapshot";

    public const string DeleteSnapshot = "delete snapshot";

    public const string RestoreSnapshot = "restore snapshot";
}
