// Stand-in for the hosting panel's SDK: the base a provisioning plug-in derives from, and the
// transport the panel hands it.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

public abstract class ProvisioningProviderBase
{
    private readonly IConfigurationSection _section;

    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _section = configuration.GetSection(pluginId);
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>A value from the plug-in's own configuration section, named by its plugin id.</summary>
    protected string? GetConfig(string key) => _section[key];
}

/// <summary>The panel's outgoing HTTP, handed to the plug-in.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient();
}
