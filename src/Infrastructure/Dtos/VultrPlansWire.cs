/*
 * Wraps a plans response: a "plans" array of VultrPlanWire records and a "meta" object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

internal sealed record VultrPlansWire(
    [property: JsonPropertyName("plans")] List<VultrPlanWire> Plans,
    [property: JsonPropertyName("meta")] VultrMetaWire Meta);
