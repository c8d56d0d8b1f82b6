using System.Net;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure;

/// <summary>
/// A successful answer the platform sent back: its status and the body text, set aside for
/// the caller to read.
/// </summary>
internal sealed record VultrReply(HttpStatusCode Status, string Text);
