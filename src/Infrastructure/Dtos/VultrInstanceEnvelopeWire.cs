/*
 * Unwraps a response whose single instance object sits under an "instance" key.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record VultrInstanceEnvelopeWire([property: JsonPropertyName("instance")] VultrInstanceWire Instance);
