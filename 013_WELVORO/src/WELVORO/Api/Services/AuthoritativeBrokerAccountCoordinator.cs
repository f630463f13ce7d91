/*
 * Keeps the authoritative balance state for one provider, environment and broker account, and
 * commits each balance mutation in two places: a native ledger (Prepare, BeginApply,
 * CompleteApply) and a durable audit store (prepare, applied, published). Every commit links to
 * the one before it. Its pre-revision and pre-state hash come from the current `state`, and its
 * post-values become the new `state`. Recovery replays either cTrader mutations or pending store
 * operations through this chain, and any record that does not continue it is rejected.
 * IsCTraderMutationCommitted reads back a stored projection event to tell whether a cTrader
 * mutation already went through. After an operation is marked published, NotifyOperationCommitted
 * runs.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Json;
using WELVORO.Engine.Native;

namespace WELVORO.Api.Services;

public sealed partial class AuthoritativeBrokerAccountCoordinator : IDisposable
{
    /// <summary>
    /// Durable record of authoritative operations and projection events. Operations move through it
    /// in the order prepared, applied, published.
    /// </summary>
    private readonly LiveTradeAuditStore store;
    private readonly NativeAuthoritativeOperationLedger nativeLedger;
    private readonly string providerId;
    private readonly string environment;
    private readonly string brokerAccountId;
    private readonly string accountCurrency;
    /// <summary>
    /// Current account snapshot, read through State. It is replaced as a whole after each
    /// successful native apply, never edited in place, so its NativeRevision and StateSha256 are
    /// always the pre-state for the next commit.
    /// </summary>
    private AuthoritativeBrokerAccountState? state;
    private bool loaded;
    /// <summary>
    /// Set only by SeedFirstObservedBalance, and only when a cTrader version newer than the current
    /// state arrives.
    /// </summary>
    private long cTraderBalanceVersion;
    private decimal cTraderBalance;
    private bool cTraderInitialized;
    private bool disposed;
    private EventHandler<AuthoritativeProjectionEventRecord>? orderIntentReplayHandler;

    /// <summary>
    /// Returns false when the store has no projection event for the operation, and true when it has
    /// exactly one that matches. When a single stored event disagrees on kind or time, or, where no
    /// source string is found, on version or balances, it throws instead of returning false,
    /// because the id is already held by a different commit.
    /// </summary>
    public bool IsCTraderMutationCommitted(CTraderAuthoritativeBalanceMutation mutation)
    {
        this.ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(mutation);
        // The same OperationId mapping is applied when RecoverProjectionState commits, so the
        // store key looked up here matches the key that was written.
        var operationId = this.OperationId(mutation.OperationId);
        var events = this.store.GetAuthoritativeProjectionEventsByOperationId(operationId);

        if (events.Count == 0)
        {
            return false;
        }

        // Two or more events for one id count as corrupt data; the method does not pick one of
        // them.
        if (events.Count != 1)
        {
            throw new InvalidDataException(
                $"cTrader authoritative operation '{mutation.OperationId}' has an ambiguous projection event cardinality.");
        }

        var committedEvent = events[0];
        if (committedEvent.OperationKind != mutation.OperationKind)
        {
            throw new InvalidDataException(
                $"cTrader authoritative operation '{mutation.OperationId}' does not match its committed projection event.");
        }

        if (committedEvent.EventTimeUtc != mutation.EventTimeUtc)
        {
            throw new InvalidDataException(
                $"cTrader authoritative operation '{mutation.OperationId}' does not match its committed projection event.");
        }

        using var eventPayload = JsonDocument.Parse(committedEvent.PayloadJson);
        var root = eventPayload.RootElement;
        // When the payload yields a source string, only the fingerprint comparison decides the
        // result and the balance checks below are skipped. A different fingerprint returns false
        // rather than throwing.
        var actualSource = ReadOptionalString(committedEvent.PayloadJson);
        if (actualSource is not null)
        {
            return actualSource == ProviderMutationSourceFingerprint(mutation);
        }

        var actualBalanceVersion = committedEvent.BalanceVersion;
        var requestedBalanceVersion = mutation.BalanceVersion;
        if (actualBalanceVersion != requestedBalanceVersion)
        {
            throw new InvalidDataException(
                $"cTrader authoritative operation '{mutation.OperationId}' has a mismatched balance version.");
        }

        // With no source string, the payload's accountBalance and balanceDelta must both equal the
        // mutation's values. For example, stored 1050.00 with delta 50.00 against a mutation with
        // ResultingBalance 1050.00 and BalanceDelta 50.00 returns true.
        var actualResultingBalance = ReadDecimal(root, "accountBalance");
        var actualBalanceDelta = ReadDecimal(root, "balanceDelta");
        if (actualResultingBalance != mutation.ResultingBalance ||
            actualBalanceDelta != mutation.BalanceDelta)
        {
            throw new InvalidDataException(
                $"cTrader authoritative operation '{mutation.OperationId}' has a mismatched balance transition.");
        }

        return true;
    }

    /// <summary>
    /// Replays cTrader mutations strictly in list order. Each one must be exactly the next version
    /// and must start from the current balance. From version 7 at 100.00, a mutation with version 8
    /// and PreviousBalance 100.00 is committed, and the next one must then be version 9. A version
    /// 9 arriving at version 7 throws, and so does any gap or reordering.
    /// </summary>
    private void RecoverProjectionState(
        IReadOnlyList<CTraderAuthoritativeBalanceMutation> mutations,
        CancellationToken cancellationToken)
    {
        var current = this.State;
        foreach (var mutation in mutations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // `checked` makes the increment throw OverflowException at long.MaxValue instead of
            // wrapping to a negative version.
            if (mutation.BalanceVersion != checked(current.BalanceVersion + 1) ||
                mutation.PreviousBalance != current.AccountBalance)
            {
                throw new InvalidDataException(
                    $"cTrader authoritative operation '{mutation.OperationId}' is not the next unapplied balance version.");
            }

            // The pre-revision and pre-hash come from the current snapshot, which chains each
            // commit to the previous one in the native ledger. The mutation's time is used as both
            // the balance event time and the operation time.
            this.EstablishCommittedProjection(
                this.OperationId(mutation.OperationId),
                mutation.OperationKind,
                mutation.BalanceVersion,
                mutation.PreviousBalance,
                mutation.ResultingBalance,
                mutation.BalanceDelta,
                sourceFingerprint: null,
                balanceEventTimeUtc: mutation.EventTimeUtc,
                eventTimeUtc: mutation.EventTimeUtc,
                nativePreRevision: current.NativeRevision,
                preStateSha256: current.StateSha256,
                cancellationToken);
            // EstablishCommittedProjection replaced `state`, so it is read again before the next
            // mutation is checked.
            current = this.State;
        }
    }

    /// <summary>
    /// Resumes one persisted MT5 operation. The record must carry a positive final balance version,
    /// a resulting balance and a balance event time. The native ledger is re-prepared with the
    /// recorded revisions and hashes, and the apply must report Started. State is then installed
    /// from the recorded values, not recomputed, and the operation is completed, marked applied and
    /// published, and announced.
    /// </summary>
    private void RecoverProjectionState(AuthoritativeOperationRecord operation)
    {
        if (!operation.BalanceVersion.HasValue ||
            operation.BalanceVersion.Value <= 0 ||
            !operation.ResultingAccountBalance.HasValue ||
            !operation.BalanceEventTimeUtc.HasValue)
        {
            throw new InvalidDataException(
                "MT5 authoritative operation has no final mutation authority.");
        }

        this.nativeLedger.Prepare(operation.OperationId, operation.NativePreRevision, operation.PreStateSha256, operation.PostStateSha256);
        if (this.nativeLedger.BeginApply(operation.OperationId, operation.PreStateSha256) != NativeAuthoritativeApplyDisposition.Started)
        {
            throw new InvalidDataException(
                "MT5 authoritative operation cannot resume its native apply.");
        }

        this.state = new AuthoritativeBrokerAccountState(
            this.providerId,
            this.environment,
            this.brokerAccountId,
            this.accountCurrency,
            operation.BalanceVersion.Value,
            operation.ResultingAccountBalance.Value,
            operation.BalanceEventTimeUtc.Value,
            operation.NativePostRevision,
            operation.PostStateSha256.ToArray());
        this.nativeLedger.CompleteApply(operation.OperationId, operation.PostStateSha256);
        // The delta is read back from the persisted payload; it is null when the field is absent
        // or JSON null.
        var balanceDelta = MonetaryPayloadDecision(operation.PayloadJson);
        // A projection already stored with the operation is reused together with its stored hash.
        // Only when it is missing is a new one built from the newly installed state.
        var projectionJson = operation.AppliedProjectionJson ?? this.Mt5ProjectionJson(
            operation.OperationId,
            operation.OperationKind,
            this.State,
            balanceDelta,
            ReadOptionalString(operation.PayloadJson),
            operation.EventTimeUtc);
        this.store.MarkAuthoritativeOperationApplied(
            operation.OperationId,
            projectionJson,
            operation.AppliedProjectionSha256 ?? ComputeSha256(projectionJson));
        // Published is marked only after applied, and notification comes last, so listeners only
        // hear about operations already in the store.
        this.store.MarkAuthoritativeOperationPublished(operation.OperationId);
        this.NotifyOperationCommitted(operation.OperationId);
    }

    /// <summary>
    /// Works through this account's pending store operations in the order the store returns them.
    /// Each one must start from the current state's native revision and hash and must carry its
    /// final version, balance and time. The first that does not throws, and it and any later ones
    /// stay pending. The work is synchronous and the method returns an already completed task.
    /// </summary>
    private Task RecoverProjectionStateAsync(CancellationToken cancellationToken)
    {
        foreach (var operation in this.store.GetPendingAuthoritativeOperations(this.providerId, this.environment, this.brokerAccountId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = this.State;
            if (operation.NativePreRevision != current.NativeRevision ||
                !operation.PreStateSha256.AsSpan().SequenceEqual(current.StateSha256) ||
                !operation.BalanceVersion.HasValue ||
                operation.BalanceVersion.Value <= 0 ||
                !operation.ResultingAccountBalance.HasValue ||
                !operation.BalanceEventTimeUtc.HasValue)
            {
                throw new InvalidDataException(
                    $"Authoritative operation '{operation.OperationId}' no longer matches the durable pre-state.");
            }

            this.nativeLedger.Prepare(operation.OperationId, operation.NativePreRevision, operation.PreStateSha256, operation.PostStateSha256);
            // Anything other than Started means the native ledger will not apply from this
            // pre-state hash, so recovery stops rather than installing the recorded post-state.
            if (this.nativeLedger.BeginApply(operation.OperationId, current.StateSha256) != NativeAuthoritativeApplyDisposition.Started)
            {
                throw new InvalidDataException(
                    $"Authoritative operation '{operation.OperationId}' cannot begin its native apply.");
            }

            // State comes from the stored post-values. Because each loop pass re-reads State, the
            // next pending operation must chain from this operation's NativePostRevision and
            // PostStateSha256.
            this.state = new AuthoritativeBrokerAccountState(
                this.providerId,
                this.environment,
                this.brokerAccountId,
                this.accountCurrency,
                operation.BalanceVersion.Value,
                operation.ResultingAccountBalance.Value,
                operation.BalanceEventTimeUtc.Value,
                operation.NativePostRevision,
                operation.PostStateSha256.ToArray());
            this.nativeLedger.CompleteApply(operation.OperationId, operation.PostStateSha256);

            var decision = MonetaryPayloadDecision(operation.PayloadJson);
            var projectionJson = operation.AppliedProjectionJson ?? this.Mt5ProjectionJson(
                operation.OperationId,
                operation.OperationKind,
                this.State,
                decision,
                ReadOptionalString(operation.PayloadJson),
                operation.EventTimeUtc);
            // A stored projection hash is kept as it is; otherwise the hash is computed from the
            // projection JSON used here.
            var projectionSha256 = operation.AppliedProjectionSha256 ?? ComputeSha256(projectionJson);
            this.store.MarkAuthoritativeOperationApplied(operation.OperationId, projectionJson, projectionSha256);
            this.store.MarkAuthoritativeOperationPublished(operation.OperationId);
            this.NotifyOperationCommitted(operation.OperationId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Commits one balance transition. Both times are normalized to microseconds, and the post
    /// revision and post-state hash are derived. The payload is prepared in the native ledger and
    /// then in the store, before the native apply. When the apply starts, the new state is
    /// installed. When it does not, the call is accepted only as a replay whose post-state hash the
    /// in-memory state already has. The projection is then recorded and published.
    /// </summary>
    private void EstablishCommittedProjection(
        string operationId,
        string operationKind,
        long balanceVersion,
        decimal? previousAccountBalance,
        decimal resultingAccountBalance,
        decimal? balanceDelta,
        string? sourceFingerprint,
        DateTime balanceEventTimeUtc,
        DateTime eventTimeUtc,
        long nativePreRevision,
        byte[] preStateSha256,
        CancellationToken cancellationToken)
    {
        eventTimeUtc = NormalizeToMicroseconds(eventTimeUtc, nameof(eventTimeUtc));
        balanceEventTimeUtc = NormalizeToMicroseconds(balanceEventTimeUtc, nameof(balanceEventTimeUtc));
        cancellationToken.ThrowIfCancellationRequested();
        // The post revision is always exactly pre + 1, for example 41 becomes 42. `checked` turns
        // long overflow into an exception.
        var nativePostRevision = checked(nativePreRevision + 1);
        var postStateSha256 = this.Mt5PostStateSha256(balanceVersion, resultingAccountBalance, eventTimeUtc, nativePostRevision);
        // Decimals are written as invariant-culture strings, so the text does not depend on the
        // server culture and keeps scale, for example "1050.00". That form passes the exact
        // round-trip check in MonetaryPayloadDecision.
        var payloadJson = JsonSerializer.Serialize(
            new
            {
                operationId,
                operationKind,
                providerId = this.providerId,
                environment = this.environment,
                brokerAccountId = this.brokerAccountId,
                accountCurrency = this.accountCurrency,
                balanceVersion,
                preBalance = previousAccountBalance?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                accountBalance = resultingAccountBalance.ToString(System.Globalization.CultureInfo.InvariantCulture),
                balanceDelta = balanceDelta?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                sourceFingerprint,
                eventTimeUtc = eventTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
            },
            SerializerOptions);
        var preparation = this.nativeLedger.Prepare(operationId, nativePreRevision, preStateSha256, postStateSha256);
        // If the ledger reports a post revision other than pre + 1, another writer has moved the
        // account. The method throws before anything is written to the store.
        if (preparation.PostRevision != nativePostRevision)
        {
            throw new InvalidDataException(
                "MT5 balance mutation detected concurrent account-state writer.");
        }

        // The payload's hash is stored next to the payload itself.
        this.store.PrepareAuthoritativeOperation(new AuthoritativeOperationPrepareRequest(
            operationId,
            ComputeSha256(payloadJson),
            this.providerId,
            this.environment,
            this.brokerAccountId,
            this.accountCurrency,
            operationKind,
            balanceVersion,
            resultingAccountBalance,
            balanceEventTimeUtc,
            eventTimeUtc,
            nativePreRevision,
            nativePostRevision,
            preStateSha256,
            postStateSha256,
            payloadJson));
        // Only a Started apply installs the new state. Without the post-hash comparison in the
        // else branch, a ledger that had already applied something else from this pre-state would
        // pass silently.
        if (this.nativeLedger.BeginApply(operationId, preStateSha256) == NativeAuthoritativeApplyDisposition.Started)
        {
            this.state = new AuthoritativeBrokerAccountState(
                this.providerId,
                this.environment,
                this.brokerAccountId,
                this.accountCurrency,
                balanceVersion,
                resultingAccountBalance,
                balanceEventTimeUtc,
                nativePostRevision,
                postStateSha256.ToArray());
            this.nativeLedger.CompleteApply(operationId, postStateSha256);
        }
        else if (this.state is null || !this.state.StateSha256.AsSpan().SequenceEqual(postStateSha256))
        {
            throw new InvalidDataException(
                $"cTrader authoritative operation '{operationId}' was already applied with a different post-state.");
        }

        // After either branch, State holds the post-state, so the projection describes the account
        // after this operation.
        var projectionJson = this.Mt5ProjectionJson(operationId, operationKind, this.State, balanceDelta, sourceFingerprint, eventTimeUtc);
        this.store.MarkAuthoritativeOperationApplied(operationId, projectionJson, ComputeSha256(projectionJson));
        this.store.MarkAuthoritativeOperationPublished(operationId);
        this.NotifyOperationCommitted(operationId);
    }

    /// <summary>
    /// Builds the projection document: a full account snapshot plus one entry with id operationId +
    /// ":projection", for example "op-7:projection". The entry's program comes from the kind:
    /// "broker.cash_flow" gives "mt5.deal", "broker.balance_adjustment" gives "mt5.balance", and
    /// every other kind gives "mt5.account".
    /// </summary>
    private string Mt5ProjectionJson(
        string operationId,
        string operationKind,
        AuthoritativeBrokerAccountState state,
        decimal? balanceDelta,
        string? sourceFingerprint,
        DateTime occurredAtUtc)
    {
        var account = new
        {
            providerId = state.ProviderId,
            environment = state.Environment,
            brokerAccountId = state.BrokerAccountId,
            accountCurrency = state.AccountCurrency,
            balanceVersion = state.BalanceVersion,
            accountBalance = state.AccountBalance.ToString(System.Globalization.CultureInfo.InvariantCulture),
            balanceEventTimeUtc = state.BalanceEventTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            nativeRevision = state.NativeRevision,
            stateSha256 = Convert.ToHexString(state.StateSha256)
        };
        var projectionId = operationId + ":projection";
        string program;
        if (operationKind == "broker.cash_flow")
        {
            program = "mt5.deal";
        }
        else if (operationKind == "broker.balance_adjustment")
        {
            program = "mt5.balance";
        }
        else
        {
            program = "mt5.account";
        }

        var projection = new
        {
            account,
            entries = new[]
            {
                new
                {
                    projection = projectionId,
                    program,
                    timestampUtc = occurredAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    value = new
                    {
                        operationKind,
                        balanceVersion = state.BalanceVersion,
                        accountCurrency = state.AccountCurrency,
                        accountBalance = state.AccountBalance.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        balanceDelta = balanceDelta?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        sourceFingerprint
                    }
                }
            }
        };
        return JsonSerializer.Serialize(projection, SerializerOptions);
    }

    /// <summary>
    /// Checks a cTrader balance observation against the current state. An older version throws. The
    /// same version must carry the same balance. A newer version is stored in the cTrader fields
    /// and leaves `state` unchanged. From version 5 at 200: (5, 200) does nothing, (5, 210) throws,
    /// and (6, 215) records version 6 and balance 215.
    /// </summary>
    private void SeedFirstObservedBalance(long version, decimal accountBalance)
    {
        var current = this.State;
        if (version < current.BalanceVersion)
        {
            throw new InvalidDataException(
                $"cTrader balance mutation version {version} is stale; balance state is initialized at version {current.BalanceVersion}.");
        }

        if (version == current.BalanceVersion)
        {
            if (accountBalance != current.AccountBalance)
            {
                throw new InvalidDataException(
                    $"cTrader balance mutation version {version} has balance {accountBalance}, which conflicts with the existing balance {current.AccountBalance}.");
            }
        }
        else
        {
            this.loaded = version > current.BalanceVersion;
            this.cTraderBalanceVersion = version;
            this.cTraderBalance = accountBalance;
        }
    }

    /// <summary>
    /// Reads balanceDelta back from a persisted payload. An absent field or JSON null gives null.
    /// Anything else must be a JSON string that parses under NumberStyles.Number and whose
    /// invariant ToString equals the original text exactly.
    /// </summary>
    private static decimal? MonetaryPayloadDecision(string payloadJson)
    {
        using var payload = JsonDocument.Parse(payloadJson);
        if (!payload.RootElement.TryGetProperty("balanceDelta", out var element))
        {
            return null;
        }

        if (element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // The round-trip test rejects text that parses but is not canonical. "12.50" is accepted
        // because decimal keeps its scale. "1,000", "+12.50" and " 12.5" parse but format back
        // differently, so they throw. A JSON number such as 12.5 also throws.
        if (element.ValueKind != JsonValueKind.String ||
            !decimal.TryParse(element.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value) ||
            value.ToString(System.Globalization.CultureInfo.InvariantCulture) != element.GetString())
        {
            throw new InvalidDataException("Persisted MT5 operation has an invalid balance decision.");
        }
        return value;
    }
}
