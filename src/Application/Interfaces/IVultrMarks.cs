/*
 * Stores VultrMark flags per instance Guid; SetAsync adds or removes one mark according to
 * present, while ClearAsync takes only the id.
 */
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;

public interface IVultrMarks
{
    Task<bool> IsSetAsync(Guid id, VultrMark mark, CancellationToken ct);

    Task SetAsync(Guid id, VultrMark mark, bool present, CancellationToken ct);

    Task ClearAsync(Guid id, CancellationToken ct);
}
