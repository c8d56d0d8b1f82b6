// Stand-in for the hosting panel's SDK: the plug-in's own key-value data store.
namespace Hostpanel.Sdk.Plugins.Store;

public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}
