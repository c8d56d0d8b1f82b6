/*
 * Constants for the region setting key and the default Vultr API endpoint.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

public static class VultrConfigKeys
{
    public const string Region = "region";
}

public static class VultrConnectionDefaults
{
    public const string Host = "api.vultr.com";

    /// <summary>
    /// 443 is the well-known HTTPS port.
    /// </summary>
    public const int Port = 443;
}
