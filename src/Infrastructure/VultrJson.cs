/*
 * One shared JSON options object, used both to write call bodies and to read answers.
 */
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure;

internal static class VultrJson
{
    public static readonly JsonSerializerOptions Options = new();
}
