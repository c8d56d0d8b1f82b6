// Stand-in for Vultr's API v2, a service that commands real machines: an HttpMessageHandler that
// answers the plug-in's requests from the account's state in memory. It opens no socket; the panel
// stand-in hands the plug-in an HttpClient over it. A change shows a transitional state on the
// instance's next read and its end state from the read after.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Vultr.StandIn;

public sealed class VultrApiStandIn : HttpMessageHandler
{
    private const int DefaultPerPage = 100;
    private const string CursorPrefix = "offset:";
    private const string PasswordCharacters = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const long BytesPerGigabyte = 1_073_741_824;

    private readonly string _token;
    private readonly Lock _gate = new();

    public VultrApiStandIn(string token, string dataPath)
    {
        _token = token;
        Account = VultrAccount.Load(dataPath);
    }

    /// <summary>The account's state, as the answers compute it.</summary>
    public VultrAccount Account { get; }

    /// <summary>
    /// All requests run one at a time under this lock, and none is ever answered with HTTP 429,
    /// whereas the real API limits how many requests a client may make per second and answers 429
    /// beyond that limit.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        HttpResponseMessage response;
        lock (_gate)
        {
            try
            {
                response = Answer(request, body);
            }
            catch (Refusal refusal)
            {
                response = Error(refusal.Status, refusal.Message);
            }
            catch (Exception exception) when (exception is InvalidOperationException or FormatException)
            {
                response = Error(HttpStatusCode.BadRequest, "Invalid field.");
            }
        }

        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Answer(HttpRequestMessage request, string? body)
    {
        if (request.Headers.Authorization is not { Scheme: "Bearer" } authorization || authorization.Parameter != _token)
        {
            throw new Refusal(HttpStatusCode.Unauthorized, "Invalid API token.");
        }

        var uri = request.RequestUri!;
        var path = uri.AbsolutePath.StartsWith("/v2/", StringComparison.Ordinal)
            ? uri.AbsolutePath["/v2/".Length..].Split('/').Select(Uri.UnescapeDataString).ToArray()
            : [];
        var query = HttpUtility.ParseQueryString(uri.Query);
        var json = ReadBody(body);

        return (request.Method.Method, path) switch
        {
            ("GET", ["instances"]) => ListInstances(query),
            ("POST", ["instances"]) => Create(json),
            ("GET", ["instances", var id]) => Read(Find(id)),
            ("DELETE", ["instances", var id]) => Delete(Find(id)),
            ("PATCH", ["instances", var id]) => Update(Find(id), json),
            ("GET", ["instances", var id, "bandwidth"]) => Ok(new { bandwidth = Find(id).Bandwidth }),
            ("POST", ["instances", var id, var action]) => Act(Find(id), action, json),
            ("GET", ["plans"]) => Page("plans", Account.Plans, query),
            ("GET", ["regions"]) => Page("regions", Account.Regions, query),
            ("GET", ["os"]) => Page("os", Account.Os, query),
            ("GET", ["snapshots"]) => ListSnapshots(query),
            ("POST", ["snapshots"]) => TakeSnapshot(json),
            ("DELETE", ["snapshots", var id]) => DeleteSnapshot(FindSnapshot(id)),
            _ => throw new Refusal(HttpStatusCode.NotFound, "Not found."),
        };
    }

    /// <summary>
    /// Only the label filter is applied here, while the real service also filters by query fields
    /// such as tag and region. Listing never advances a change in flight.
    /// </summary>
    private HttpResponseMessage ListInstances(NameValueCollection query)
    {
        var label = query["label"];
        var matching = Account.Instances.Where(instance => label is null || instance.Label == label).ToList();
        return Page("instances", matching.Select(instance => Wire(instance)).ToList(), query);
    }

    private HttpResponseMessage Read(Instance instance)
    {
        // The read shows the state as it is; a change in flight reaches its end state after it.
        var answer = Ok(new { instance = Wire(instance) });
        var settle = instance.Settle;
        instance.Settle = null;
        settle?.Invoke();
        return answer;
    }

    private HttpResponseMessage Create(JsonNode? json)
    {
        var region = Text(json, "region");
        var plan = OfferedPlan(Text(json, "plan"), region);
        // An os_id is required here. The real create call can instead take an image, a snapshot,
        // an application or an ISO as the source of the system. Any body field not read here, such
        // as hostname, is ignored, while the real service applies it.
        var osId = KnownSystem(json);
        var ipv6 = json?["enable_ipv6"]?.GetValue<bool>() ?? false;
        var number = Account.Instances.Count + 1;
        var instance = new Instance
        {
            Id = Guid.NewGuid().ToString("D"),
            Label = json?["label"]?.GetValue<string>() ?? "",
            Status = "pending",
            PowerStatus = "stopped",
            ServerStatus = "installingbooting",
            Plan = plan.Id,
            OsId = osId,
            Region = region,
            Tags = json?["tags"]?.AsArray().Select(tag => tag!.GetValue<string>()).ToList() ?? [],
            MainIp = $"192.0.2.{number % 254 + 1}",
            V6MainIp = ipv6 ? $"2001:db8::{number % 254 + 1:x}" : "",
        };
        Size(instance, plan);
        Account.Instances.Add(instance);
        Change(instance, () => instance.PowerStatus = "running");
        return Ok(new { instance = Wire(instance, NewPassword()) }, HttpStatusCode.Accepted);
    }

    private HttpResponseMessage Delete(Instance instance)
    {
        Account.Instances.Remove(instance);
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private HttpResponseMessage Update(Instance instance, JsonNode? json)
    {
        if (json?["plan"] is not null)
        {
            var plan = OfferedPlan(Text(json, "plan"), instance.Region);
            instance.Status = "resizing";
            Change(instance, () => Size(instance, plan));
            return Ok(new { instance = Wire(instance) }, HttpStatusCode.Accepted);
        }

        var osId = KnownSystem(json);
        return Rebuild(instance, () => instance.OsId = osId);
    }

    private HttpResponseMessage Act(Instance instance, string action, JsonNode? json)
    {
        switch (action)
        {
            case "start":
                instance.ServerStatus = "installingbooting";
                Change(instance, () => instance.PowerStatus = "running");
                break;
            case "halt":
                instance.ServerStatus = "locked";
                Change(instance, () => instance.PowerStatus = "stopped");
                break;
            case "reboot":
                instance.ServerStatus = "locked";
                Change(instance, () => instance.PowerStatus = "running");
                break;
            case "reinstall":
                return Rebuild(instance, () => { });
            case "restore":
                var snapshot = FindSnapshot(Text(json, "snapshot_id"));
                instance.ServerStatus = "installingbooting";
                Change(instance, () =>
                {
                    instance.OsId = snapshot.OsId;
                    instance.PowerStatus = "running";
                });
                return Ok(new { instance = Wire(instance) }, HttpStatusCode.Accepted);
            default:
                throw new Refusal(HttpStatusCode.NotFound, "Not found.");
        }

        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    /// <summary>A reinstall or a change of system: installing now, running the system afterwards.</summary>
    private HttpResponseMessage Rebuild(Instance instance, Action system)
    {
        instance.ServerStatus = "installingbooting";
        Change(instance, () =>
        {
            system();
            instance.PowerStatus = "running";
        });
        return Ok(new { instance = Wire(instance, NewPassword()) }, HttpStatusCode.Accepted);
    }

    private HttpResponseMessage ListSnapshots(NameValueCollection query)
    {
        var answer = Page("snapshots", Account.Snapshots, query);
        foreach (var snapshot in Account.Snapshots)
        {
            var settle = snapshot.Settle;
            snapshot.Settle = null;
            settle?.Invoke();
        }

        return answer;
    }

    private HttpResponseMessage TakeSnapshot(JsonNode? json)
    {
        var instance = Find(Text(json, "instance_id"));
        var snapshot = new Snapshot
        {
            Id = Guid.NewGuid().ToString("D"),
            DateCreated = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", CultureInfo.InvariantCulture),
            Description = json?["description"]?.GetValue<string>() ?? "",
            Status = "pending",
            OsId = instance.OsId,
        };
        var bytes = instance.Disk * BytesPerGigabyte;
        // The snapshot completes on the next snapshot listing, not after the time a real snapshot
        // takes. Reading a single snapshot is not routed here at all.
        snapshot.Settle = () =>
        {
            snapshot.Status = "complete";
            snapshot.Size = bytes;
        };
        Account.Snapshots.Add(snapshot);
        return Ok(new { snapshot }, HttpStatusCode.Created);
    }

    private HttpResponseMessage DeleteSnapshot(Snapshot snapshot)
    {
        Account.Snapshots.Remove(snapshot);
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    /// <summary>Starts a change: the state set now shows on the next read, then the end state.</summary>
    private static void Change(Instance instance, Action end) => instance.Settle = () =>
    {
        end();
        instance.Status = "active";
        instance.ServerStatus = "ok";
    };

    private static void Size(Instance instance, Plan plan)
    {
        instance.Plan = plan.Id;
        instance.Ram = plan.Ram;
        instance.Disk = plan.Disk;
        instance.AllowedBandwidth = plan.Bandwidth;
    }

    private static object Wire(Instance instance, string? password = null) => new
    {
        id = instance.Id,
        label = instance.Label,
        status = instance.Status,
        power_status = instance.PowerStatus,
        server_status = instance.ServerStatus,
        plan = instance.Plan,
        os_id = instance.OsId,
        region = instance.Region,
        tags = instance.Tags,
        main_ip = instance.MainIp,
        v6_main_ip = instance.V6MainIp,
        ram = instance.Ram,
        disk = instance.Disk,
        allowed_bandwidth = instance.AllowedBandwidth,
        default_password = password,
    };

    private static HttpResponseMessage Page<T>(string key, IReadOnlyList<T> items, NameValueCollection query)
    {
        var perPage = int.TryParse(query["per_page"], NumberStyles.None, CultureInfo.InvariantCulture, out var size)
            && size > 0 ? size : DefaultPerPage;
        var offset = query["cursor"] is { } cursor ? ReadCursor(cursor) : 0;
        var next = offset + perPage < items.Count
            ? Convert.ToBase64String(Encoding.ASCII.GetBytes(CursorPrefix + (offset + perPage)))
            : "";
        return Ok(new Dictionary<string, object>
        {
            [key] = items.Skip(offset).Take(perPage).ToList(),
            ["meta"] = new { total = items.Count, links = new { next, prev = "" } },
        });
    }

    private static int ReadCursor(string cursor)
    {
        try
        {
            var text = Encoding.ASCII.GetString(Convert.FromBase64String(cursor));
            if (text.StartsWith(CursorPrefix, StringComparison.Ordinal)
                && int.TryParse(text[CursorPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var offset))
            {
                return offset;
            }
        }
        catch (FormatException)
        {
        }

        throw new Refusal(HttpStatusCode.BadRequest, "Invalid cursor.");
    }

    private Instance Find(string id) =>
        Account.Instances.FirstOrDefault(instance => instance.Id == id)
        ?? throw new Refusal(HttpStatusCode.NotFound, "Instance not found.");

    private Snapshot FindSnapshot(string id) =>
        Account.Snapshots.FirstOrDefault(snapshot => snapshot.Id == id)
        ?? throw new Refusal(HttpStatusCode.NotFound, "Snapshot not found.");

    private Plan OfferedPlan(string id, string region)
    {
        if (Account.Regions.All(known => known.Id != region))
        {
            throw new Refusal(HttpStatusCode.BadRequest, "Invalid region.");
        }

        return Account.Plans.FirstOrDefault(plan => plan.Id == id && plan.Locations.Contains(region))
            ?? throw new Refusal(HttpStatusCode.BadRequest, "Plan is not available in this region.");
    }

    private int KnownSystem(JsonNode? json)
    {
        var osId = json?["os_id"]?.GetValue<int>() ?? 0;
        return Account.Os.Any(os => os.Id == osId)
            ? osId
            : throw new Refusal(HttpStatusCode.BadRequest, "Invalid operating system.");
    }

    private static string Text(JsonNode? json, string name) =>
        json?[name]?.GetValue<string>() ?? throw new Refusal(HttpStatusCode.BadRequest, $"Missing {name}.");

    private static JsonNode? ReadBody(string? body)
    {
        try
        {
            return string.IsNullOrEmpty(body) ? null : JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            throw new Refusal(HttpStatusCode.BadRequest, "Invalid JSON.");
        }
    }

    private static string NewPassword() => RandomNumberGenerator.GetString(PasswordCharacters, 16);

    private static HttpResponseMessage Ok(object value, HttpStatusCode status = HttpStatusCode.OK) => new(status)
    {
        Content = new StringContent(JsonSerializer.Serialize(value, VultrAccount.Json), Encoding.UTF8, "application/json"),
    };

    private static HttpResponseMessage Error(HttpStatusCode status, string message) =>
        Ok(new { error = message, status = (int)status }, status);

    private sealed class Refusal(HttpStatusCode status, string message) : Exception(message)
    {
        public HttpStatusCode Status { get; } = status;
    }
}
