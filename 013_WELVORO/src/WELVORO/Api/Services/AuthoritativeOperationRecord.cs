namespace WELVORO.Api.Services;

/// <summary>
/// Where an authoritative broker-account operation stands in the audit store: committed when
/// prepared, applying while the native apply runs, applied once its projection is stored, or
/// compensated.
/// </summary>
public enum AuthoritativeOperationState
{
    Committed,
    Applying,
    Applied,
    Compensated
}

/// <summary>
/// The durable record of one authoritative broker-account operation, in the shape that
/// AuthoritativeBrokerAccountCoordinator and LiveTradeAuditStore read: the prepared request's
/// fields, then its state and applied projection. Byte arrays compare by reference.
/// </summary>
public sealed record AuthoritativeOperationRecord(
    string OperationId,
    byte[] PayloadSha256,
    string ProviderId,
    string Environment,
    string BrokerAccountId,
    string AccountCurrency,
    string OperationKind,
    long? BalanceVersion,
    decimal? ResultingAccountBalance,
    DateTime? BalanceEventTimeUtc,
    DateTime EventTimeUtc,
    long NativePreRevision,
    long NativePostRevision,
    byte[] PreStateSha256,
    byte[] PostStateSha256,
    string PayloadJson,
    AuthoritativeOperationState State,
    string? AppliedProjectionJson,
    byte[]? AppliedProjectionSha256,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);

/// <summary>
/// What AuthoritativeBrokerAccountCoordinator asks LiveTradeAuditStore to prepare: the operation's
/// payload with its hash, scope, balance triple and native pre- and post-state.
/// </summary>
public sealed record AuthoritativeOperationPrepareRequest(
    string OperationId,
    byte[] PayloadSha256,
    string ProviderId,
    string Environment,
    string BrokerAccountId,
    string AccountCurrency,
    string OperationKind,
    long? BalanceVersion,
    decimal? ResultingAccountBalance,
    DateTime? BalanceEventTimeUtc,
    DateTime EventTimeUtc,
    long NativePreRevision,
    long NativePostRevision,
    byte[] PreStateSha256,
    byte[] PostStateSha256,
    string PayloadJson);

/// <summary>
/// One broker account's authoritative balance state as the coordinator holds it: its scope, the
/// balance at a version, and the native ledger revision with the state's hash.
/// </summary>
public sealed record AuthoritativeBrokerAccountState(
    string ProviderId,
    string Environment,
    string BrokerAccountId,
    string AccountCurrency,
    long BalanceVersion,
    decimal AccountBalance,
    DateTime BalanceEventTimeUtc,
    long NativeRevision,
    byte[] StateSha256);
