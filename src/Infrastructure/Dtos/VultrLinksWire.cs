/*
 * Holds the "next" string from a JSON "links" object.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrLinksWire(
    [property: JsonPropertyName("next")] string Next);
