/*
 * Data shapes for a CQG manager: session and connect inputs, an error body with a message and
 * code, and a status snapshot holding connection details, per-account status and an active lease
 * count.
 */
using System.Text.Json.Serialization;

namespace WELVORO.BrokerManager.Models;

public sealed class CqgManagerSessionRequest
{
    public string Uri { get; init; }
    public string User { get; init; }
}

public sealed class CqgManagerConnectRequest
{
    public string Uri { get; init; }
    public string User { get; init; }
    public string Password { get; init; }
    public string ClientAppId { get; init; }
    public string PrivateLabel { get; init; }

    /// <summary>
    /// ToString shows only User and Uri, so Password, ClientAppId and PrivateLabel stay out of any
    /// string built from this object.
    /// </summary>
    public override string ToString() =>
        $"CqgManagerConnectRequest {{ User = {User}, Uri = {Uri} }}";
}

public sealed class CqgManagerErrorResponse
{
    public required string Error { get; init; }
    public required string ErrorCode { get; init; }
}

public sealed class CqgManagerStatusResponse
{
    public required string State { get; init; }
    /// <summary>
    /// JsonIgnore with Condition Never writes each marked nullable member as null even when the
    /// serializer options drop nulls, so the set of keys in the JSON stays fixed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? User { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Uri { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? ProtocolVersion { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public double? LastRttMs { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public double? ClockOffsetMs { get; init; }
    /// <summary>
    /// Accounts is required, so a status can't be built without a list, though the list may be
    /// empty.
    /// </summary>
    public required List<CqgManagerAccountStatus> Accounts { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? LastError { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public DateTime? ForcedLogoffAtUtc { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? ForcedLogoffReason { get; init; }
    /// <summary>
    /// ActiveLeases has no attribute and defaults to 0 when not set.
    /// </summary>
    public int ActiveLeases { get; init; }
}
