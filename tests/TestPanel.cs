using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Panel.StandIn;
using Renrelia.Hostpanel.Plugins.Vultr.Application;
using Vultr.StandIn;

namespace Renrelia.Hostpanel.Plugins.Vultr.Tests;

/// <summary>The plug-in as the panel stand-in loads it, over a Vultr stand-in on account.json.</summary>
internal sealed class TestPanel
{
    public const string Token = "test-token";
    public const string Web1 = "11111111-1111-4111-8111-111111111111";
    public const string Web2 = "22222222-2222-4222-8222-222222222222";
    public const string Busy = "33333333-3333-4333-8333-333333333333";
    public const string OwnSnapshot = "aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa";
    public const string ForeignSnapshot = "bbbbbbbb-bbbb-4bbb-8bbb-bbbbbbbbbbbb";

    public TestPanel(HttpMessageHandler? handler = null)
    {
        Api = new VultrApiStandIn(Token, Path.Combine(AppContext.BaseDirectory, "account.json"));
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["vultr:region"] = "ewr" })
            .Build();
        // When no handler is given, Api itself handles requests, so the state tests inspect and
        // the account Provider talks to are the same object.
        Provider = new VultrProvisioningProvider(configuration, NullLogger<VultrProvisioningProvider>.Instance,
            new PanelTransport(handler ?? Api), new MemoryPluginStore());
    }

    public VultrApiStandIn Api { get; }

    public VultrProvisioningProvider Provider { get; }

    public PanelServerConnection Server { get; } = new("api.vultr.com", 443, true, Token);

    /// <summary>Service 7, which owns web1.</summary>
    public PanelAccountContext Web1Service => On(Web1);

    /// <summary>
    /// serviceId defaults to 7, which owns Web1; a null reference models a service with nothing
    /// provisioned.
    /// </summary>
    public PanelAccountContext On(string? reference, int serviceId = 7) => new(Server, new PanelService(serviceId, reference));

    /// <summary>
    /// The service reference is null because nothing exists yet; the defaults describe a valid
    /// create of plan large with image 1743.
    /// </summary>
    public VirtualServerCreateContext Creation(string name, int serviceId = 12, string plan = "large",
        string image = "1743", string? sshKey = null, Dictionary<string, string>? options = null) =>
        new(Server, new PanelService(serviceId, null), name, new VirtualServerPlan(plan, null, null, null), image, null,
            sshKey, options ?? []);

    /// <summary>
    /// Single throws when the id is absent, for example after the instance has been terminated.
    /// </summary>
    public Instance Instance(string id = Web1) => Api.Account.Instances.Single(instance => instance.Id == id);
}

/// <summary>Answers every request with what the test gives, counting the requests.</summary>
internal sealed class AnsweringHandler(Func<HttpResponseMessage> answer) : HttpMessageHandler
{
    public int Requests { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests++;
        var response = answer();
        // Sets RequestMessage only when the answer has none, so code that reads the response's
        // request still finds it.
        response.RequestMessage ??= request;
        return Task.FromResult(response);
    }
}
