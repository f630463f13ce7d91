/*
 * Declares three immutable positional records: an operation with its hashes, signature and state,
 * an account checkpoint of observed values, and a projection event carrying a previous hash.
 */
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Record equality compares the byte array members by reference, so copies with identical token,
/// hash or signature bytes are unequal unless they share arrays.
/// </summary>
public sealed record AuthoritativeOperationRecord(
    string Id,
    byte[] CausalityToken,
    string Domain,
    string Action,
    string? Environment,
    string OperationHash,
    string? ExternalId,
    long? Version,
    decimal? Balance,
    DateTime? BrokerTime,
    DateTime RecordedAtUtc,
    long ReplayNonce,
    long Expiry,
    byte[] PayloadHash,
    byte[] Signature,
    string Provenance,
    AuthoritativeOperationState State,
    string Manager,
    byte[] AdmittedByPrevHash,
    DateTime ObservedAtUtc,
    DateTime UpdatedAtUtc);

/// <summary>
/// State is a plain string here, unlike the operation record's AuthoritativeOperationState, and
/// BrokerUtcTicks is required even when BrokerTime is null.
/// </summary>
public sealed record AuthoritativeAccountCheckpoint(
    string Domain,
    string? Environment,
    string OperationHash,
    string? ObservedExternalId,
    long? ObservedVersion,
    decimal? CurrentBalance,
    DateTime? BrokerTime,
    long BrokerUtcTicks,
    byte[] CausalityToken,
    string State,
    DateTime ObservedAtUtc);

/// <summary>
/// PrevHash, like the other byte arrays, counts toward equality only by reference.
/// </summary>
public sealed record AuthoritativeProjectionEventRecord(
    string Id,
    string Domain,
    string? Environment,
    string OperationHash,
    string ProjectionId,
    string State,
    string? ExternalId,
    long? Version,
    long BrokerUtcTicks,
    string? Message,
    DateTime RecordedAtUtc,
    string Provenance,
    byte[] PrevHash,
    DateTime ObservedAtUtc);
