namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The shape of a region identifier, shared by the value the API returns and the one accepted
///   back.</summary>
public static class VultrRegions
{
    /// <summary>The shortest identifier admitted for a region.</summary>
    public const int MinLength = 2;

    /// <summary>The longest identifier admitted for a region.</summary>
    public const int MaxLength = 16;

    /// <summary>Reports whether <paramref name="region"/> has the shape Vultr issues and accepts.</summary>
    /// <remarks>
    ///   <para>A region identifier is lowercase Latin letters and digits. Admitting arbitrary text
    ///   would let a configured value, posted into <c>region_id</c>, be misread by Vultr; admitting
    ///   punctuation would let it traverse the API.</para>
    /// </remarks>
    public static bool IsValid(string region) =>
        !string.IsNullOrEmpty(region)
        && region.Length >= MinLength
        && region.Length <= MaxLength
        && region.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9');
}
