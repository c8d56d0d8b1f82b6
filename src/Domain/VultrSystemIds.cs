using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The shape of a numeric Vultr install reference.</summary>
/// <remarks>
///   <para>Vultr identifies the operating systems by positive numeric references. Parsing exactly
///   that — ASCII digits, optionally leading zeros, nothing else — keeps a value that traverses the
///   API path from ever being accepted.</para>
/// </remarks>
public static class VultrSystemIds
{
    /// <summary>Reports whether <paramref name="imageId" /> is a Vultr install reference.</summary>
    /// <remarks>
    ///   <para>Culture (<see cref="CultureInfo.InvariantCulture"/>) and style (<see cref="NumberStyles.None" />)
    ///   between them admit only ASCII digits; zero and negatives fail, and every accepted value renders
    ///   back to its ordinary decimal form.</para>
    /// </remarks>
    public static bool TryParse(string imageId, out int id) =>
        int.TryParse(
            imageId,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out id)
        && id > 0;

    /// <summary>Renders <paramref name="id" /> as the value Vultr expects.</summary>
    public static string Format(int id) => id.ToString(CultureInfo.InvariantCulture);
}
