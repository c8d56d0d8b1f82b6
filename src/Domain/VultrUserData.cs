using System.Text;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>Cloud-init user-data builders for Vultr instance creation.</summary>
/// <remarks>
///   <para>The root-key document is built around a key supplied by the operator. An invalid key is
///   refused before any Vultr request is sent.</para>
/// </remarks>
public static class VultrUserData
{
    /// <summary>The longest accepted length of a supplied root key, in characters.</summary>
    /// <remarks>
    ///   <para>Comfortably above the length of any real OpenSSH public key; the bound exists so a
    ///   pathologically large document cannot be forwarded to the API.</para>
    /// </remarks>
    public const int MaxKeyLength = 8192;

    /// <summary>The cloud-config document up to the point where the root key is inserted.</summary>
    private const string ConfigPrefix = "#cloud-config\nusers:\n  - name: root\n    ssh_authorized_keys:\n      - ";

    /// <summary>The line terminator that ends the single-key provisioning block.</summary>
    private const string ConfigSuffix = "\n";

    /// <summary>The recognised public-key type prefixes a valid key value must carry.</summary>
    private static readonly string[] KeyTypePrefixes = ["ssh-", "ecdsa-", "sk-"];

    /// <summary>Reports whether <paramref name="key"/> is a plausible SSH public key value.</summary>
    /// <remarks>
    ///   <para>Refuses blank or too-long values, values containing control characters, and values
    ///   that do not carry a recognised key-type prefix: <c>ssh-</c> for RSA, Ed25519 and DSA keys,
    ///   <c>ecdsa-</c> for ECDSA keys, and <c>sk-</c> for hardware-backed security keys.</para>
    /// </remarks>
    public static bool IsValidKey(string key)
    {
        // Control characters include line breaks, so a key can never span lines of the document.
        // Length is counted in UTF-16 units.
        if (string.IsNullOrWhiteSpace(key) || key.Length > MaxKeyLength || key.Any(char.IsControl))
        {
            return false;
        }

        // Only the type prefix is checked, ordinally and case-sensitively, so "SSH-rsa" is
        // refused. The rest of the key is not parsed.
        return KeyTypePrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>Renders <paramref name="key"/> as a Base64-encoded cloud-init root-access document
    ///   to include in a Vultr instance create call.</summary>
    /// <remarks>
    ///   <para>Encodes <paramref name="key"/> as a JSON string literal inside the cloud-config
    ///   document rather than interpolating raw content, so a key value that happened to contain
    ///   YAML-significant characters (quote, backslash) cannot change the document's meaning. The
    ///   document is then encoded as UTF-8 and Base64.</para>
    /// </remarks>
    public static string AuthorizeRootKey(string key)
    {
        // This yields a double-quoted string with quotes and backslashes escaped. YAML reads it as
        // a double-quoted scalar with the same escapes.
        var literal = JsonSerializer.Serialize(key);
        // The result is a single list entry such as `      - "ssh-ed25519 AAAA..."`, ended by a
        // newline. Exactly one key is authorised.
        var document = ConfigPrefix + literal + ConfigSuffix;
        // The Base64 length is 4 × ceil(bytes / 3) of the UTF-8 document.
        return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(document));
    }
}
