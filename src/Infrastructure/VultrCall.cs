using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure;

/// <summary>
/// One call to the platform, not yet sent: the verb, the operation name used in logs and
/// errors, the path relative to the configured API address, the extra query entries, and
/// the JSON body if there is one. The URL itself is left for the sender to build from the
/// configured address.
/// </summary>
internal sealed record VultrCall(HttpMethod Method, string Operation, string Path,
    IReadOnlyList<KeyValuePair<string, string>> Query, string? Body)
{
    /// <summary>
    /// Only reads carry query entries; every other factory passes an empty list.
    /// </summary>
    public static VultrCall Get(string operation, string path, IReadOnlyList<KeyValuePair<string, string>> query) =>
        new(HttpMethod.Get, operation, path, query, null);

    public static VultrCall Get(string operation, string path) => Get(operation, path, []);

    public static VultrCall Post(string operation, string path) =>
        new(HttpMethod.Post, operation, path, [], null);

    /// <summary>
    /// The body is turned into JSON here, when the call is built, so a body that cannot be written
    /// raises before anything is sent.
    /// </summary>
    public static VultrCall Post<TBody>(string operation, string path, TBody body)
        where TBody : class => new(HttpMethod.Post, operation, path, [], Serialize(body));

    public static VultrCall Patch<TBody>(string operation, string path, TBody body)
        where TBody : class => new(HttpMethod.Patch, operation, path, [], Serialize(body));

    /// <summary>
    /// Sends no content, the same as the body-less Post.
    /// </summary>
    public static VultrCall Delete(string operation, string path) =>
        new(HttpMethod.Delete, operation, path, [], null);

    private static string Serialize<TBody>(TBody body) where TBody : class =>
        JsonSerializer.Serialize(body, VultrJson.Options);
}
