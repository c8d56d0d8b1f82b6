namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The rule for a snapshot description, which defines what belongs to an instance.</summary>
/// <remarks>
///   <para>The only scoping mechanism is a per-instance name prefix:
///   <c>hostpanel-{instance-uuid}-</c>. A snapshot without this prefix is foreign data.</para>
/// </remarks>
public static class VultrSnapshotDescriptions
{
    /// <summary>The longest name accepted for a snapshot.</summary>
    public const int MaxNameLength = 100;

    /// <summary>Begins every name this plugin assigns, so a foreign snapshot is recognisable at a
    ///   glance.</summary>
    private const string Prefix = "hostpanel-";

    /// <summary>Joins the portions of an assigned name.</summary>
    private const char Separator = '-';

    /// <summary>Reports whether <paramref name="name" /> may be stored under the instance prefix.</summary>
    /// <remarks>
    ///   <para>The name must not be blank, must carry no leading or trailing white space, must be no
    ///   longer than <see cref="MaxNameLength" />, and may hold only printable ASCII characters.</para>
    /// </remarks>
    public static bool IsValidName(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && name == name.Trim()
        && name.Length <= MaxNameLength
        && name.All(character => character is >= ' ' and <= '~');

    /// <summary>Renders the description a saved <paramref name="name" /> is stored under for
    ///   <paramref name="instance" />.</summary>
    /// <param name="instance">The instance the snapshot is being attributed to.</param>
    /// <param name="name">The name the client chose, already proven acceptable by
    ///   <see cref="IsValidName" />.</param>
    public static string For(Guid instance, string name) => StartFor(instance) + name;

    /// <summary>Reads <paramref name="description" /> back into the name saved for
    ///   <paramref name="instance" />.</summary>
    /// <remarks>
    ///   <para>Returns <see langword="false" /> and an empty name when the description does not
    ///   begin with the instance's prefix or the rest is not a valid name; otherwise it is the
    ///   inverse of <see cref="For" />.</para>
    /// </remarks>
    public static bool TryRead(string description, Guid instance, out string name)
    {
        // The prefix ends with the separator after the full token and is always 47 characters.
        // Because of that, one instance's prefix can never begin another instance's description.
        var prefix = StartFor(instance);
        // The name stays empty on every false return.
        name = string.Empty;

        // The comparison is ordinal. The token is rendered in lowercase, so a description carrying
        // the same token in uppercase is treated as foreign.
        if (!description.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The rest may be empty. A description that is only the prefix then fails the name check
        // below.
        var saved = description[prefix.Length..];
        // Names are checked again on the way back in, so a description altered elsewhere is
        // refused rather than shown.
        if (!IsValidName(saved))
        {
            return false;
        }

        name = saved;
        return true;
    }

    /// <summary>Renders the prefix every name assigned for <paramref name="instance" /> begins with.</summary>
    private static string StartFor(Guid instance) =>
        Prefix + VultrReferences.Format(instance) + Separator;
}
