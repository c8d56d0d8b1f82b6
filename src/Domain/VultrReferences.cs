using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The format of the tokens Vultr issues, and the rule that accepts only those.</summary>
/// <remarks>
///   <para>Instance and snapshot tokens are UUIDs in the hyphenated form. A token is also
///   concatenated into a request path, so accepting anything but this shape would let a service
///   carry a reference that traverses the API.</para>
/// </remarks>
public static class VultrReferences
{
    /// <summary>How a Vultr token is rendered: hyphenated, without braces.</summary>
    private const string GuidFormat = "D";

    /// <summary>The characters in a UUID rendering.</summary>
    private const int GuidLength = 36;

    /// <summary>Reports whether <paramref name="reference"/> is a Vultr token in its hyphenated form.</summary>
    public static bool TryParse(string reference, out Guid id)
    {
        // Length rejects an over-long value before parsing; the exact format excludes braces and
        // other renderings, and the empty UUID is refused.
        id = Guid.Empty;
        // The conditions short-circuit in order, so null never reaches Length and a wrong length
        // never reaches parsing. On every false return, id holds Guid.Empty.
        return reference is not null
            && reference.Length == GuidLength
            && Guid.TryParseExact(reference, GuidFormat, out id)
            && id != Guid.Empty;
    }

    /// <summary>Renders <paramref name="id"/> as the form Vultr issues and accepts.</summary>
    public static string Format(Guid id) => id.ToString(GuidFormat, CultureInfo.InvariantCulture);
}
