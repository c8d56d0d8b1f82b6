/*
 * Accepts a panel server connection as a Vultr API endpoint only if it uses SSL, has a token free
 * of whitespace and control characters, and names the default host and port. The endpoint builds
 * versioned request URIs with escaped query pairs and a Bearer header from the token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;

public sealed class VultrEndpoint
{
    /// <summary>
    /// Requests always go to the default host, never to the server's own hostname.
    /// </summary>
    private static readonly Uri ApiAddress = new UriBuilder(
        Uri.UriSchemeHttps,
        VultrConnectionDefaults.Host,
        VultrConnectionDefaults.Port).Uri;
    private const string BearerScheme = "Bearer";
    private const string ArgumentSeparator = "&";
    private const string ValueSeparator = "=";
    private readonly string _key;

    private VultrEndpoint(string key) => _key = key;

    public Uri BaseAddress => ApiAddress;

    public static VultrEndpoint? TryCreate(PanelServerConnection server)
    {
        // Such characters in the token would corrupt the Authorization header.
        if (!server.UseSsl ||
            string.IsNullOrWhiteSpace(server.ApiToken) ||
            server.ApiToken.Any(IsUnsafeInHeader))
        {
            return null;
        }

        if (!IsApiServer(server))
        {
            return null;
        }

        return new VultrEndpoint(server.ApiToken);
    }

    public Uri Resolve(string path, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Keys and values are escaped, so a value a&b becomes a%26b and cannot add an argument.
        string queryText = string.Join(
            ArgumentSeparator,
            query.Select(pair => Uri.EscapeDataString(pair.Key) + ValueSeparator + Uri.EscapeDataString(pair.Value)));
        var builder = new UriBuilder(BaseAddress)
        {
            Path = $"/{VultrPaths.Version}/{path}",
            Query = queryText
        };
        return builder.Uri;
    }

    public AuthenticationHeaderValue Authorization() => new(BearerScheme, _key);

    /// <summary>
    /// Masks the token so logging the endpoint never prints it.
    /// </summary>
    public override string ToString() => $"VultrEndpoint {{ BaseAddress = {BaseAddress}, Key = *** }}";

    private static bool IsApiServer(PanelServerConnection server)
    {
        if (!string.Equals(server.Hostname,
                VultrConnectionDefaults.Host,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A missing port counts as the default port.
        return !server.Port.HasValue || server.Port == VultrConnectionDefaults.Port;
    }

    private static bool IsUnsafeInHeader(char character) => char.IsWhiteSpace(character) || char.IsControl(character);
}
