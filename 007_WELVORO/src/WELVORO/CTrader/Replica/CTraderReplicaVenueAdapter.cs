/*
 * Wraps a backtest trading venue object behind the ICTraderReplicaVenue interface, so replica code
 * can run against simulated trading without compiling against the venue's type. The constructor
 * checks the venue's runtime type name and seeds a case-insensitive list of symbol names. Every
 * interface member then forwards by reflection: method calls go through InvokeMethod, the account
 * id through Get, and event add and remove through Subscribe and Unsubscribe. Two local maps, one
 * by name and one by id, are filled as symbol ids are resolved. GetKnownSymbolsAsync also reads
 * them back from the venue's private symbol field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.CTrader.Replica;

public sealed class CTraderReplicaVenueAdapter : ICTraderReplicaVenue
{
    /// <summary>
    /// The wrapped venue, held as object; every member below reaches it only through _venueType
    /// reflection.
    /// </summary>
    private readonly object _venue;
    private readonly Type _venueType;
    /// <summary>
    /// Keyed by symbol name, ignoring case. It may hold placeholder rows with id 0 for seeded names
    /// that have not been resolved yet.
    /// </summary>
    private readonly Dictionary<string, CTraderReplicaSymbol> _symbols = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by symbol id. Only ids greater than zero are written here, so the placeholders never
    /// appear in this map.
    /// </summary>
    private readonly Dictionary<long, CTraderReplicaSymbol> _symbolsById = new();

    public CTraderReplicaVenueAdapter(
        object simulatedTradingVenue,
        IEnumerable<string>? initialSymbols = null)
    {
        _venue = simulatedTradingVenue
            ?? throw new ArgumentNullException(nameof(simulatedTradingVenue));
        _venueType = _venue.GetType();

        // The check compares the exact runtime type name, so a subclass of that venue is rejected
        // as well.
        if (!string.Equals(
            _venueType.FullName,
            "WELVORO.Core.Backtest.BacktestTradingVenue",
            StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Venue must be an instance of WELVORO.Core.Backtest.BacktestTradingVenue.",
                nameof(simulatedTradingVenue));
        }

        // A null initialSymbols seeds nothing. Blank names are skipped, and names that differ only
        // by case or surrounding spaces collapse into one entry.
        foreach (string symbol in initialSymbols ?? [])
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                continue;
            }
            // Id 0 marks the name as known but not yet resolved. GetKnownSymbolsAsync later asks
            // the venue for the real id.
            _symbols[symbol.Trim()] = new CTraderReplicaSymbol(0L, symbol.Trim());
        }
    }

    /// <summary>
    /// Read on every access through the venue's public AccountId property, with no local caching.
    /// </summary>
    public long AccountId => Get<long>("AccountId");

    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived
    {
        // The caller's delegate is attached to the venue's own event, so the venue raises it
        // directly and this adapter adds no wrapper around it.
        add => Subscribe("SpotEventReceived", value);
        remove => Unsubscribe("SpotEventReceived", value);
    }

    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived
    {
        add => Subscribe("ExecutionEventReceived", value);
        remove => Unsubscribe("ExecutionEventReceived", value);
    }

    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived
    {
        add => Subscribe("OrderErrorEventReceived", value);
        remove => Unsubscribe("OrderErrorEventReceived", value);
    }

    public Task ConnectAsync(CancellationToken cancellationToken = default)
        => Invoke("ConnectAsync", cancellationToken);

    public async Task<IReadOnlyList<CTraderReplicaSymbol>> GetKnownSymbolsAsync(
        CancellationToken cancellationToken = default)
    {
        // The keys are copied first because GetSymbolIdAsync writes back into _symbols through
        // Remember while this loop runs.
        foreach (string symbolName in _symbols.Keys.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            await GetSymbolIdAsync(symbolName, cancellationToken).ConfigureAwait(false);
        }

        // Pulls in every symbol the venue holds internally, not just the seeded names, before the
        // list is built.
        RefreshSymbolCache();
        // Names that never resolved to a positive id are left out. For example, seeds "EURUSD"
        // resolving to 1 and "XYZ" resolving to null yield just EURUSD.
        return _symbolsById.Values
            .Where(row => row.SymbolId > 0 && !string.IsNullOrWhiteSpace(row.SymbolName))
            .OrderBy(row => row.SymbolName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default)
    {
        // Blank names return null without calling the venue.
        if (string.IsNullOrWhiteSpace(symbolName))
        {
            return null;
        }

        // The cancellation token is passed as the last argument, so the venue method must take
        // exactly two parameters to be found.
        long? symbolId = await Invoke<long?>("GetSymbolIdAsync", symbolName, cancellationToken).ConfigureAwait(false);
        // Only positive ids are cached. Null, zero or negative ids are returned to the caller
        // unchanged but not remembered.
        if (symbolId is > 0)
        {
            Remember(symbolId.Value, symbolName.Trim());
        }
        return symbolId;
    }

    public Task<ProtoOASymbol> GetSymbolDetailsAsync(
        long symbolId,
        CancellationToken cancellationToken = default)
        => Invoke<ProtoOASymbol>("GetSymbolDetailsAsync", symbolId, cancellationToken);

    /// <summary>
    /// Reflection needs every argument, so the default limit of 250 is always passed explicitly to
    /// the venue's method.
    /// </summary>
    public Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default)
        => Invoke<IReadOnlyList<ProtoOAOrder>>("GetOrderHistoryAsync", fromTimestamp, toTimestamp, limit, cancellationToken);

    public Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default)
        => Invoke<IReadOnlyList<ProtoOADeal>>("GetRecentDealHistoryAsync", fromTimestamp, toTimestamp, limit, cancellationToken);

    public Task<IReadOnlyList<ProtoOADepositWithdraw>> GetCashFlowHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default)
        => Invoke<IReadOnlyList<ProtoOADepositWithdraw>>("GetCashFlowHistoryAsync", fromTimestamp, toTimestamp, cancellationToken);

    public Task SubscribeSpotsAsync(
        IEnumerable<long> symbolIds,
        bool includeTimestamp = true,
        CancellationToken cancellationToken = default)
        => Invoke("SubscribeSpotsAsync", symbolIds, includeTimestamp, cancellationToken);

    public Task UnsubscribeSpotsAsync(
        IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default)
        => Invoke("UnsubscribeSpotsAsync", symbolIds, cancellationToken);

    public Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default)
        => Invoke<ProtoOAReconcileRes>("ReconcileAsync", cancellationToken);

    public Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default)
        => Invoke<ProtoOATrader>("GetTraderAsync", cancellationToken);

    public Task<string> GetAccountCurrencyAsync(CancellationToken cancellationToken = default)
        => Invoke<string>("GetAccountCurrencyAsync", cancellationToken);

    /// <summary>
    /// Optional arguments that are left out still travel as nulls in the argument array. This keeps
    /// the count at eight so the lookup by parameter count finds the venue's overload.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
        => Invoke<ProtoOAExecutionEvent>(
            "PlaceMarketOrderAsync",
            symbolId,
            side,
            volume,
            label,
            comment,
            entryProtection,
            enableExtendedHours,
            cancellationToken);

    public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
        => Invoke<ProtoOAExecutionEvent>(
            "PlacePendingOrderAsync",
            symbolId,
            orderType,
            side,
            volume,
            limitPrice,
            stopPrice,
            label,
            comment,
            entryProtection,
            enableExtendedHours,
            cancellationToken);

    public Task<ProtoOAExecutionEvent> ClosePositionAsync(
        long positionId,
        long? volume = null,
        CancellationToken cancellationToken = default)
        => Invoke<ProtoOAExecutionEvent>("ClosePositionAsync", positionId, volume, cancellationToken);

    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
        long positionId,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default)
        => Invoke<ProtoOAExecutionEvent>(
            "AmendPositionProtectionAsync",
            positionId,
            stopLoss,
            takeProfit,
            clearStopLoss,
            clearTakeProfit,
            cancellationToken);

    public Task<ProtoOAExecutionEvent> AmendPendingOrderAsync(
        long orderId,
        double? limitPrice = null,
        double? stopPrice = null,
        CancellationToken cancellationToken = default)
        => Invoke<ProtoOAExecutionEvent>(
            "AmendPendingOrderAsync",
            orderId,
            limitPrice,
            stopPrice,
            cancellationToken);

    public Task<ProtoOAExecutionEvent> CancelOrderAsync(
        long orderId,
        CancellationToken cancellationToken = default)
        => Invoke<ProtoOAExecutionEvent>("CancelOrderAsync", orderId, cancellationToken);

    /// <summary>
    /// The venue's method must return an IAsyncEnumerable of the same element type, or the cast in
    /// InvokeAsyncEnumerable throws InvalidCastException.
    /// </summary>
    public IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default)
        => InvokeAsyncEnumerable<ProtoOATrendbar>(
            "GetTrendbarsAsync",
            symbolId,
            period,
            fromTimestamp,
            toTimestamp,
            cancellationToken);

    public IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(
        long symbolId,
        ProtoOAQuoteType quoteType,
        long fromTimestamp,
        long toTimestamp,
        CancellationToken cancellationToken = default)
        => InvokeAsyncEnumerable<(long Timestamp, long Price)>(
            "GetTickDataAsync",
            symbolId,
            quoteType,
            fromTimestamp,
            toTimestamp,
            cancellationToken);

    /// <summary>
    /// Looks up a public instance property by name. A missing property throws
    /// MissingMemberException, and a value of another type fails the cast.
    /// </summary>
    private T Get<T>(string name)
    {
        PropertyInfo property = _venueType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public)
            ?? throw new MissingMemberException(_venueType.FullName, name);
        return (T)property.GetValue(_venue)!;
    }

    /// <summary>
    /// The returned Task comes straight from the venue. A fault inside an async venue method shows
    /// up when the Task is awaited, not here.
    /// </summary>
    private Task Invoke(string name, params object?[] arguments)
        => (Task)InvokeMethod(name, arguments)!;

    private Task<T> Invoke<T>(string name, params object?[] arguments)
        => (Task<T>)InvokeMethod(name, arguments)!;

    private IAsyncEnumerable<T> InvokeAsyncEnumerable<T>(string name, params object?[] arguments)
        => (IAsyncEnumerable<T>)InvokeMethod(name, arguments)!;

    /// <summary>
    /// Picks the first public instance method whose name matches and whose parameter count equals
    /// the argument count. Parameter types are not compared, so two overloads with the same count
    /// are told apart only by reflection order. An exception thrown synchronously by the target
    /// reaches the caller wrapped in TargetInvocationException, as MethodInfo.Invoke does.
    /// </summary>
    private object? InvokeMethod(string name, object?[] arguments)
    {
        MethodInfo method = _venueType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(candidate =>
                string.Equals(candidate.Name, name, StringComparison.Ordinal) &&
                candidate.GetParameters().Length == arguments.Length)
            ?? throw new MissingMethodException(_venueType.FullName, name);
        return method.Invoke(_venue, arguments);
    }

    private void Subscribe<T>(string name, EventHandler<T>? handler) where T : class
    {
        // A null handler is ignored rather than sent to the venue, matching how C# event add and
        // remove treat null.
        if (handler is null)
        {
            return;
        }

        EventInfo eventInfo = _venueType.GetEvent(name, BindingFlags.Instance | BindingFlags.Public)
            ?? throw new MissingMemberException(_venueType.FullName, name);
        // The handler's delegate type must equal the venue event's type, or AddEventHandler
        // throws.
        eventInfo.AddEventHandler(_venue, handler);
    }

    private void Unsubscribe<T>(string name, EventHandler<T>? handler) where T : class
    {
        if (handler is null)
        {
            return;
        }

        EventInfo eventInfo = _venueType.GetEvent(name, BindingFlags.Instance | BindingFlags.Public)
            ?? throw new MissingMemberException(_venueType.FullName, name);
        // Removal only takes effect for the same delegate that was added, following normal
        // multicast delegate equality.
        eventInfo.RemoveEventHandler(_venue, handler);
    }

    /// <summary>
    /// Reads the venue's non-public _symbols field and copies each row that has a string Name and a
    /// boxed long Id above zero. If the field is missing or not enumerable, the method returns with
    /// the cache unchanged.
    /// </summary>
    private void RefreshSymbolCache()
    {
        FieldInfo? field = _venueType.GetField(
            "_symbols",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (field?.GetValue(_venue) is not IEnumerable rows)
        {
            return;
        }

        foreach (object? row in rows)
        {
            Type type = row!.GetType();
            string? name = type.GetProperty("Name")?.GetValue(row) as string;
            object? id = type.GetProperty("Id")?.GetValue(row);
            // A row whose Id is an int or any type other than long fails this pattern and is
            // skipped.
            if (name is not null && id is long parsedId && parsedId > 0)
            {
                Remember(parsedId, name);
            }
        }
    }

    /// <summary>
    /// Writes the same row into both maps, so lookup by name and by id stay paired. For example,
    /// Remember(5, "EURUSD") sets _symbolsById[5] and _symbols["eurusd"] to one row with id 5.
    /// </summary>
    private void Remember(long symbolId, string symbolName)
    {
        var row = new CTraderReplicaSymbol(symbolId, symbolName);
        _symbolsById[symbolId] = row;
        // Because keys ignore case, this replaces any seeded placeholder of the same name,
        // including its id 0.
        _symbols[symbolName] = row;
    }
}
