/*
 * Wraps a TWS session as a broker client for the trading core, exposing account identity,
 * connection state, capability checks and thread-safe event subscriptions. Both constructors chain
 * to one private constructor: the public one may take a logger and transport and passes no
 * session, while the internal one reuses a session supplied by the caller. Connection state is
 * worked out on each read from the disposal flag, the session and whether the configured account
 * appears in the session's account list. In crypto-only mode, capability checks refuse seven
 * owned-order, protection and resize interfaces even though the class implements them.
 */
using System.Collections.Concurrent;
using WELVORO.Core.LiveBroker;
using WELVORO.Core;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using Trading;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Interactive Brokers TWS client exposing account, order, protection and market-data capabilities.
/// </summary>
public sealed partial class InteractiveBrokersTwsClient :
    ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    IDisposable,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    WELVORO.Core.LiveBroker.ILiveBrokerTradePrintStream
{
    /// <summary>
    /// Public entry point; it passes a null session, so the chained constructor receives none.
    /// </summary>
    public InteractiveBrokersTwsClient(
        InteractiveBrokersConfiguration config,
        ILogger<InteractiveBrokersTwsClient>? logger = null,
        string? dataFolder = null,
        IInteractiveBrokersTwsTransport? transport = null)
        : this(config, logger, dataFolder, transport, (TwsSession?)null)
    {
    }

    /// <summary>
    /// Lets several clients share one TWS session; no logger or transport is passed along.
    /// </summary>
    internal InteractiveBrokersTwsClient(
        InteractiveBrokersConfiguration config,
        TwsSession sharedSession,
        string? dataFolder)
        : this(config, null, dataFolder, null, sharedSession)
    {
    }

    /// <summary>
    /// Returns the fewest decimal places, from 0 to 9, at which rounding leaves the value
    /// unchanged. For 0.125, rounding to 0 places gives 0, to 1 gives 0.1, to 2 gives 0.12, and to
    /// 3 gives 0.125, so the result is 3.
    /// </summary>
    private static int CountDecimalPlaces(decimal value)
    {
        for (var places = 0; places <= 9; places++)
        {
            if (decimal.Round(value, places) == value)
                return places;
        }

        // A value that needs more than nine places ends the search with this exception.
        throw new InvalidDataException(Resources.Messages.Hm());
    }

    /// <inheritdoc />
    public Task SetResizeProtectionAfterOutsideTradeAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        // Changes the shared configuration in place and completes at once; the cancellation token
        // is not consulted.
        configuration.ResizeProtectionAfterOutsideTrade = enabled;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public bool SupportsCapability(Type capabilityInterface) =>
        capabilityInterface.IsInstanceOfType(this)
        && (!configuration.CryptoOnly
            || (capabilityInterface != typeof(ILiveBrokerOwnedExitOrderProbe)
                && capabilityInterface != typeof(ILiveBrokerOwnedPositionReduction<
                    ProtoOAExecutionEvent, ProtoOATradeSide>)
                && capabilityInterface != typeof(ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>)
                && capabilityInterface != typeof(ILiveBrokerProtectionOrderSource)
                && capabilityInterface != typeof(ILiveBrokerNativeProtectionExecutionSource)
                && capabilityInterface != typeof(IInteractiveBrokersProtectedOrders)
                && capabilityInterface != typeof(ILiveBrokerProtectionResizePolicy)));

    private CancellationTokenSource CreateTimedCancellationSource(TimeSpan timeout)
    {
        // Because the new source is linked to the client-wide token, cancelling that token also
        // cancels this source, as does the timeout, whichever comes first. The caller owns the
        // returned source and must dispose it.
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
        source.CancelAfter(timeout);
        return source;
    }

    /// <inheritdoc />
    public bool IsConnected => !isDisposed
                               && session.IsConnected
                               && HasAccount;

    /// <summary>
    /// The check is an ordinal comparison against the trimmed, upper-cased account code, so an
    /// entry in the session list that differs in case does not match. Without a match, IsConnected
    /// is false even when the session itself is connected.
    /// </summary>
    private bool HasAccount => session.Accounts.Contains(AccountCode, StringComparer.Ordinal);

    /// <inheritdoc />
    public long AccountId => ComputeStableId(AccountCode.ToUpperInvariant());

    /// <inheritdoc />
    public string AccountCode => configuration.AccountCode.Trim().ToUpperInvariant();

    /// <inheritdoc />
    public bool IsCryptoVenue => configuration.CryptoOnly;

    /// <inheritdoc />
    public IReadOnlyList<string> SupportedCryptoTimeInForce =>
        InteractiveBrokersCryptoRules.SupportedTimeInForce;

    /// <inheritdoc />
    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived
    {
        // Each accessor uses the compare-and-swap helpers, so concurrent subscribe and unsubscribe
        // calls do not overwrite each other's changes.
        add => AddEventHandler(ref spotEventHandler, value);
        remove => RemoveEventHandler(ref spotEventHandler, value);
    }

    /// <inheritdoc />
    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived
    {
        add => AddEventHandler(ref executionEventHandler, value);
        remove => RemoveEventHandler(ref executionEventHandler, value);
    }

    /// <inheritdoc />
    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived
    {
        add => AddEventHandler(ref orderErrorEventHandler, value);
        remove => RemoveEventHandler(ref orderErrorEventHandler, value);
    }

    /// <inheritdoc />
    public event EventHandler<LiveBrokerMarketDataFault>? MarketDataStreamFaulted
    {
        add => AddEventHandler(ref marketDataFaultHandler, value);
        remove => RemoveEventHandler(ref marketDataFaultHandler, value);
    }

    /// <inheritdoc />
    public bool PushesPositionUnrealizedPnl => true;

    /// <inheritdoc />
    public event EventHandler<LiveBrokerPositionUnrealizedPnl>? PositionUnrealizedPnlChanged
    {
        add => AddEventHandler(ref positionPnlChanged, value);
        remove => RemoveEventHandler(ref positionPnlChanged, value);
    }

    /// <summary>
    /// Reads the current delegate, combines it with the new handler, and stores the result only if
    /// the field still holds what was read. If another thread changed the field in between, the
    /// loop retries with the newer value. Combining with a null value leaves the list unchanged.
    /// </summary>
    private static void AddEventHandler<T>(ref EventHandler<T>? handlerField, EventHandler<T>? value)
    {
        EventHandler<T>? current = handlerField;
        EventHandler<T>? observed;
        do
        {
            observed = current;
            var combined = (EventHandler<T>?)Delegate.Combine(observed, value);
            current = Interlocked.CompareExchange(ref handlerField, combined, observed);
        }
        while (!ReferenceEquals(current, observed));
    }

    /// <summary>
    /// Uses the same retry loop as AddEventHandler. Removing a handler that is not present leaves
    /// the list as it is, and removing the last handler stores null.
    /// </summary>
    private static void RemoveEventHandler<T>(ref EventHandler<T>? handlerField, EventHandler<T>? value)
    {
        EventHandler<T>? current = handlerField;
        EventHandler<T>? observed;
        do
        {
            observed = current;
            var remaining = (EventHandler<T>?)Delegate.Remove(observed, value);
            current = Interlocked.CompareExchange(ref handlerField, remaining, observed);
        }
        while (!ReferenceEquals(current, observed));
    }
}
