/*
 * Marks that IVultrMarks stores per instance; numbering starts at 1.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

public enum VultrMark
{
    Suspended = 1,

    Reinstalling,

    Restoring,

    ChangingPlan
}
