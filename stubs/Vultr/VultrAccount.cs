// Stand-in for Vultr's API v2: the account's state, held in memory and loaded from a JSON data
// file (regions, plans, operating systems, instances with their recorded traffic, snapshots).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vultr.StandIn;

public sealed class VultrAccount
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public List<Region> Regions { get; set; } = [];

    public List<Plan> Plans { get; set; } = [];

    public List<SystemImage> Os { get; set; } = [];

    public List<Instance> Instances { get; set; } = [];

    public List<Snapshot> Snapshots { get; set; } = [];

    public static VultrAccount Load(string path) =>
        JsonSerializer.Deserialize<VultrAccount>(File.ReadAllText(path), Json)
        ?? throw new InvalidDataException($"{path} holds no account.");
}

public sealed class Region
{
    public string Id { get; set; } = "";

    public string City { get; set; } = "";

    public string Country { get; set; } = "";
}

public sealed class Plan
{
    public string Id { get; set; } = "";

    public int VcpuCount { get; set; }

    /// <summary>Memory in MB.</summary>
    public long Ram { get; set; }

    /// <summary>Disk in GB.</summary>
    public long Disk { get; set; }

    /// <summary>Monthly traffic in GB.</summary>
    public long Bandwidth { get; set; }

    public List<string> Locations { get; set; } = [];
}

public sealed class SystemImage
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string Family { get; set; } = "";
}

public sealed class Instance
{
    public string Id { get; set; } = "";

    public string Label { get; set; } = "";

    public string Status { get; set; } = "active";

    public string PowerStatus { get; set; } = "running";

    public string ServerStatus { get; set; } = "ok";

    public string Plan { get; set; } = "";

    public int OsId { get; set; }

    public string Region { get; set; } = "";

    public List<string> Tags { get; set; } = [];

    public string MainIp { get; set; } = "";

    [JsonPropertyName("v6_main_ip")]
    public string V6MainIp { get; set; } = "";

    public long Ram { get; set; }

    public long Disk { get; set; }

    public long AllowedBandwidth { get; set; }

    /// <summary>The recorded traffic, by day (yyyy-MM-dd).</summary>
    public Dictionary<string, Traffic> Bandwidth { get; set; } = [];

    /// <summary>The end state of a change in flight, reached after the next read shows it begun.</summary>
    internal Action? Settle { get; set; }
}

public sealed class Traffic
{
    public long IncomingBytes { get; set; }

    public long OutgoingBytes { get; set; }
}

public sealed class Snapshot
{
    public string Id { get; set; } = "";

    public string DateCreated { get; set; } = "";

    public string Description { get; set; } = "";

    public long? Size { get; set; }

    public string Status { get; set; } = "complete";

    /// <summary>The system the snapshot holds, put back on a restore.</summary>
    public int OsId { get; set; }

    internal Action? Settle { get; set; }
}
