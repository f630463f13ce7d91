/*
 * Defines the request and reply shapes for the manager's session, connect, systems-listing, error
 * and status endpoints. Request properties are nullable and not required, so a deserialized
 * request may lack any of them. Status replies keep their nullable fields in JSON as explicit
 * nulls.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVORO.BrokerManager.Models;

public sealed class RithmicManagerSessionRequest
{
    public string? Uri { get; init; }
    public string? SystemName { get; init; }
    public string? User { get; init; }
}

public sealed class RithmicManagerConnectRequest
{
    public string? Uri { get; init; }
    public string? SystemName { get; init; }
    public string? User { get; init; }
    public string? Password { get; init; }
    /// <summary>
    /// Maps string keys to string values; it may be absent entirely.
    /// </summary>
    public Dictionary<string, string>? OrderExchangeMap { get; init; }
}

public sealed class RithmicManagerSystemsRequest
{
    public string? Uri { get; init; }
}

public sealed class RithmicManagerSystemsResponse
{
    public required List<string> Systems { get; init; }
}

public sealed class RithmicManagerErrorResponse
{
    public required string Error { get; init; }
    public required string ErrorCode { get; init; }
}

public sealed class RithmicManagerStatusResponse
{
    public required string State { get; init; }

    /// <summary>
    /// Never makes a null User appear as "User": null instead of being dropped. The same applies to
    /// each field marked this way below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? User { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? SystemName { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Uri { get; init; }

    /// <summary>
    /// Both lists are required but may be empty, for example when no plants or accounts are known.
    /// </summary>
    public required List<RithmicManagerPlantStatus> Plants { get; init; }
    public required List<RithmicManagerAccountStatus> Accounts { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? LastError { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public DateTime? ForcedLogoutAtUtc { get; init; }
    /// <summary>
    /// Not required, so it reads 0 when the sender leaves it unset.
    /// </summary>
    public int ActiveLeases { get; init; }
}

public sealed class RithmicManagerPlantStatus
{
    public required string Plant { get; init; }
    public required string State { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public double? LastRttMs { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public double? ClockOffsetMs { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? LastError { get; init; }
}

public sealed class RithmicManagerAccountStatus
{
    /// <summary>
    /// All account fields here are required strings; the other account model instead uses a numeric
    /// AccountId.
    /// </summary>
    public required string AccountId { get; init; }
    public required string AccountName { get; init; }
    public required string FcmId { get; init; }
    public required string IbId { get; init; }
    public required string Currency { get; init; }
}
