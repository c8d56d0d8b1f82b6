/*
 * Keeps per-instance flags in the plugin store, where a flag counts as set exactly when its key
 * exists, whatever value is stored. Each flag's key comes from the instance id and the flag, and
 * clearing removes the key of every enum value.
 */
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Storage;

internal sealed class VultrMarkStore : IVultrMarks
{
    private readonly IPluginStore _store;

    public VultrMarkStore(IPluginStore store) => _store = store;

    public async Task<bool> IsSetAsync(Guid id, VultrMark mark, CancellationToken ct) =>
        await _store.GetAsync(VultrMarkKeys.For(id, mark), ct) is not null;

    public async Task SetAsync(Guid id, VultrMark mark, bool present, CancellationToken ct)
    {
        var key = VultrMarkKeys.For(id, mark);
        if (present)
        {
            await _store.SetAsync(key, VultrMarkKeys.SetValue, ct);
            return;
        }

        // Unsetting deletes the key instead of writing a false value, because IsSetAsync only
        // checks for presence.
        await _store.RemoveAsync(key, ct);
    }

    public async Task ClearAsync(Guid id, CancellationToken ct)
    {
        // Removes each possible flag, including ones never set.
        foreach (var mark in Enum.GetValues<VultrMark>())
        {
            await _store.RemoveAsync(VultrMarkKeys.For(id, mark), ct);
        }
    }
}
