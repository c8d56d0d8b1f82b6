namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;


/// <summary>What a creation has to hand back: the instance and exactly once, when it is created, the password.</summary>
public sealed record VultrCreatedInstance(VultrInstance Instance, VultrRootPassword RootPassword);
