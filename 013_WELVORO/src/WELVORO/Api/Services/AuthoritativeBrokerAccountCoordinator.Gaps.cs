using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Engine.Native;

namespace WELVORO.Api.Services;

/// <summary>
/// The coordinator's construction, its state, disposal and the helpers its recovery and
/// projection code calls.
/// </summary>
public sealed partial class AuthoritativeBrokerAccountCoordinator
{
    private static readonly JsonSerializerOptions SerializerOptions = new();

    public AuthoritativeBrokerAccountCoordinator(
        LiveTradeAuditStore store,
        NativeAuthoritativeOperationLedger nativeLedger,
        string providerId,
        string environment,
        string brokerAccountId,
        string accountCurrency)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.nativeLedger = nativeLedger ?? throw new ArgumentNullException(nameof(nativeLedger));
        this.providerId = providerId;
        this.environment = environment;
        this.brokerAccountId = brokerAccountId;
        this.accountCurrency = accountCurrency;
    }

    /// <summary>The account's current state; throws InvalidOperationException until one is established.</summary>
    public AuthoritativeBrokerAccountState State
    {
        get
        {
            this.ThrowIfDisposed();
            return this.state ?? throw new InvalidOperationException(
                $"Authoritative account state for '{this.brokerAccountId}' is not established.");
        }
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        this.disposed = true;
        this.orderIntentReplayHandler = null;
        this.nativeLedger.Dispose();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(this.disposed, this);

    /// <summary>The store's operation id: the mutation's id within this account's scope.</summary>
    private string OperationId(string mutationOperationId) =>
        string.Join(':', this.providerId, this.environment, this.brokerAccountId, mutationOperationId);

    private void NotifyOperationCommitted(string operationId)
    {
        var handler = this.orderIntentReplayHandler;
        if (handler is null)
        {
            return;
        }

        foreach (var committedEvent in this.store.GetAuthoritativeProjectionEventsByOperationId(operationId))
        {
            handler(this, committedEvent);
        }
    }

    /// <summary>The sourceFingerprint string of a payload, or null when it is absent or not a string.</summary>
    private static string? ReadOptionalString(string payloadJson)
    {
        using var payload = JsonDocument.Parse(payloadJson);
        return payload.RootElement.TryGetProperty("sourceFingerprint", out var element) &&
               element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }

    /// <summary>The provider-side identity of a cTrader mutation: its kind, version, balances and time.</summary>
    private static string ProviderMutationSourceFingerprint(CTraderAuthoritativeBalanceMutation mutation) =>
        Convert.ToHexString(ComputeSha256(string.Join(
            '|',
            mutation.OperationId,
            mutation.OperationKind,
            mutation.BalanceVersion.ToString(CultureInfo.InvariantCulture),
            mutation.PreviousBalance.ToString(CultureInfo.InvariantCulture),
            mutation.ResultingBalance.ToString(CultureInfo.InvariantCulture),
            mutation.BalanceDelta.ToString(CultureInfo.InvariantCulture),
            mutation.EventTimeUtc.ToString("O", CultureInfo.InvariantCulture))));

    /// <summary>An amount written as invariant text (or a JSON number); a missing or null one is zero.</summary>
    private static decimal ReadDecimal(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return 0m;
        }

        return element.ValueKind == JsonValueKind.String
            ? decimal.Parse(element.GetString()!, NumberStyles.Number, CultureInfo.InvariantCulture)
            : element.GetDecimal();
    }

    private static byte[] ComputeSha256(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

    /// <summary>A UTC time cut to whole microseconds, as the store keeps it; any other kind throws.</summary>
    private static DateTime NormalizeToMicroseconds(DateTime value, string name)
    {
        if (value.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException($"{name} must be UTC.", name);
        }

        return new DateTime(value.Ticks - (value.Ticks % 10), DateTimeKind.Utc);
    }

    /// <summary>The hash of the account state after an operation: scope, version, balance, time and revision.</summary>
    private byte[] Mt5PostStateSha256(long balanceVersion, decimal accountBalance, DateTime eventTimeUtc, long nativeRevision) =>
        ComputeSha256(string.Join(
            '|',
            this.providerId,
            this.environment,
            this.brokerAccountId,
            this.accountCurrency,
            balanceVersion.ToString(CultureInfo.InvariantCulture),
            accountBalance.ToString(CultureInfo.InvariantCulture),
            eventTimeUtc.ToString("O", CultureInfo.InvariantCulture),
            nativeRevision.ToString(CultureInfo.InvariantCulture)));
}
