namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>
/// The configuration a server is created from.
/// </summary>
public sealed record VultrNewInstance(
  string Label,
  string Region,
  string PlanId,
  int OsId,
  int ServiceId,
  string SshPublicKey,
  VultrCreateOptions Options);
