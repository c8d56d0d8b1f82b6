// Stand-in for the hosting panel: what it hands a plug-in, its outgoing HTTP and its plug-in data
// store, the latter held in memory for the run.
using System.Collections.Concurrent;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Store;

namespace Panel.StandIn;

/// <summary>Hands out clients over one handler, so state carries from call to call.</summary>
public sealed class PanelTransport(HttpMessageHandler handler) : IPanelTransport
{
    public HttpClient CreateClient() => new(handler, disposeHandler: false);
}

public sealed class MemoryPluginStore : IPluginStore
{
    private readonly ConcurrentDictionary<string, string> _values = new();

    public Task<string?> GetAsync(string key, CancellationToken ct) =>
        Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        _values[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        _values.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}
