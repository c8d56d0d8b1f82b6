namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The configurable options that can be attached to a Vultr product.</summary>
/// <remarks>
///   <para>Options are free text on the panel, so every value is checked against the admitted words
///   before it is submitted.</para>
/// </remarks>
public static class VultrProductOptions
{
    /// <summary>The configurable option that chooses whether automatic backups are enabled.</summary>
    public const string BackupsKey = "backups";

    /// <summary>The configurable option that chooses whether IPv6 is enabled.</summary>
    public const string EnableIpv6Key = "enableIpv6";

    /// <summary>The value of <see cref="BackupsKey" /> that enables automatic backups.</summary>
    public const string BackupsEnabled = "enabled";

    /// <summary>The value of <see cref="BackupsKey" /> that disables automatic backups.</summary>
    public const string BackupsDisabled = "disabled";

    /// <summary>The value of <see cref="EnableIpv6Key" /> that enables IPv6.</summary>
    private const string Ipv6On = "true";

    /// <summary>The value of <see cref="EnableIpv6Key" /> that disables IPv6.</summary>
    private const string Ipv6Off = "false";

    /// <summary>Reads an order's configurable options, refusing any value Vultr could not accept.</summary>
    /// <param name="options">
    ///   The order's configurable options by key.
    /// </param>
    /// <returns>
    ///   The values to submit, or <see langword="null" /> when a present option is not one of the
    ///   admitted values.
    /// </returns>
    public static VultrCreateOptions Read(IReadOnlyDictionary<string, string> options)
    {
        // Starts from the defaults, so an option that is absent keeps its default value and only
        // an option that is present can change it.
        var createOptions = VultrCreateOptions.Default;
        var backups = createOptions.Backups;
        var ipv6 = createOptions.Ipv6;
        // A null dictionary counts as no options chosen, and the defaults are returned unchanged.
        if (options is not null)
        {
            // An option that is present but not admitted fails the whole order with null. It never
            // falls back to the default, so a mistyped option is not silently ignored.
            if (options.TryGetValue(
                    BackupsKey,
                    out var requestedBackups)
                && !TryReadBackups(
                    requestedBackups,
                    out backups))
            {
                return null;
            }

            if (options.TryGetValue(
                    EnableIpv6Key,
                    out var requestedIpv6)
                && !TryReadIpv6(
                    requestedIpv6,
                    out ipv6))
            {
                return null;
            }
        }

        return new VultrCreateOptions(
            backups,
            ipv6);
    }

    /// <summary>Reads automatic backups from their admitted words.</summary>
    private static bool TryReadBackups(string word, out bool enabled)
    {
        // The out value is written before validity is known, so only the return value says whether
        // it can be used.
        enabled = word == BackupsEnabled;
        // The comparison is ordinal and case-sensitive, so "Enabled" is refused.
        return word == BackupsEnabled || word == BackupsDisabled;
    }

    /// <summary>Reads IPv6 from its admitted words.</summary>
    private static bool TryReadIpv6(string word, out bool enabled)
    {
        // Only lowercase "true" and "false" are admitted; "True" or "1" is refused.
        enabled = word == Ipv6On;
        return word == Ipv6On || word == Ipv6Off;
    }
}
