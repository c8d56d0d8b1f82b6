/*
 * Builds the key for one mark on an instance by joining a fixed prefix, the instance's formatted
 * reference and a word chosen per mark kind.
 */
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>
/// Builds the keys of the marks the plugin sets on an instance.
/// </summary>
public static class VultrMarkKeys
{
  public const string Prefix = "instance:";

  public const string SetValue = "1";

  private const string SuspendedWord = "suspended";

  private const string ReinstallingWord = "reinstalling";

  private const string RestoringWord = "restoring";

  private const string ChangingPlanWord = "changing-plan";

  public static string For(Guid id, VultrMark mark)
  {
    // A mark value outside the four handled cases throws instead of producing a key.
    var word = mark switch
    {
      VultrMark.Suspended => SuspendedWord,
      VultrMark.Reinstalling => ReinstallingWord,
      VultrMark.Restoring => RestoringWord,
      VultrMark.ChangingPlan => ChangingPlanWord,
      _ => throw new InvalidOperationException(
        "The mark is a value this code does not handle."),
    };
    // The Suspended mark gives "instance:", then the reference, then ":suspended".
    return Prefix + VultrReferences.Format(id) + ":" + word;
  }
}
