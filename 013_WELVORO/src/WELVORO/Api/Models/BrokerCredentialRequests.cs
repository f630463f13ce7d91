using WELVORO.Core.Security;

namespace WELVORO.Api.Models;

/// <summary>Body of PUT /credentials/{brokerCode}/{store}: the new pair, the revision it replaces and its bindings.</summary>
public sealed class BrokerCredentialUpdateRequest
{
    public string ApiKey { get; set; } = string.Empty;

    public string ApiSecret { get; set; } = string.Empty;

    public long ExpectedRevision { get; set; }

    public string? Endpoint { get; set; }

    public bool? IsDemo { get; set; }

    public List<string>? TransportOrigins { get; set; }
}

/// <summary>Body of POST /credentials/{brokerCode}/{store}/migrate-if-absent; <see cref="Source"/> is one of <see cref="BrokerCredentialSources"/>.</summary>
public sealed class BrokerCredentialMigrateRequest
{
    public string Source { get; set; } = string.Empty;

    public string? ApiKey { get; set; }

    public string? ApiSecret { get; set; }

    public string? Endpoint { get; set; }

    public bool? IsDemo { get; set; }

    public List<string>? TransportOrigins { get; set; }
}

/// <summary>Answer of GET /credentials: the non-secret status of every broker store.</summary>
public sealed class BrokerCredentialsIndexResponse
{
    public List<BrokerCredentialStatus> Brokers { get; set; } = [];
}

/// <summary>Answer of POST /credentials/migrate-saved-settings.</summary>
public sealed class BrokerCredentialsSavedSettingsMigrationResponse
{
    public int MigratedGenerations { get; set; }
}

/// <summary>Error answer of the credential endpoints; a revision conflict carries the stored revision.</summary>
public sealed class BrokerCredentialErrorResponse
{
    public string? Error { get; set; }

    public string? ErrorCode { get; set; }

    public long? CurrentRevision { get; set; }
}
