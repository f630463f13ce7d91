/*
 * Describes a versioned list of broker credential entries, each keyed by provider and profile with
 * keys, endpoints and migration details; deserialization fails if Version or Entries is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVORO.Core.Policy;

internal sealed class BrokerCredentialDocument
{
    [JsonRequired]
    public int Version { get; set; }

    [JsonRequired]
    public List<BrokerCredentialEntry> Entries { get; set; } = new();
}

internal sealed class BrokerCredentialEntry
{
    /// <summary>
    /// Null-forgiving default only silences warnings; JSON lacking Provider or Profile leaves them
    /// null.
    /// </summary>
    public string Provider { get; set; } = null!;
    public string Profile { get; set; } = null!;
    public long Revision { get; set; }
    public System.DateTime UpdatedAtUtc { get; set; }
    public bool Disabled { get; set; }
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }
    public List<string> Endpoints { get; set; } = new();
    public bool? IsDemo { get; set; }
    public string? MigrationSource { get; set; }
    public List<string>? TransportOrigins { get; set; }
}
