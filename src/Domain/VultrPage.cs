namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>
/// One page of a cursor-paginated Vultr list.
/// </summary>
public sealed record VultrPage<T>(
  IReadOnlyList<T> Items,
  string? NextCursor,
  int? Total);
