/*
 * Holds the small state types that the TWS client keeps per request, and a shared cache of
 * selector and filter methods used in LINQ queries over executions, contracts, search results and
 * raw rows. AccountSnapshot groups a version number with arrays of owned orders, tracked orders,
 * executions and commissions, and it supports value comparison, copying and deconstruction.
 * DealRecord, MarketDataSubscription and ActiveSubscription each pair a request id with a contract
 * or symbol id, and they carry mutable values that are assigned later. DelegateCache exposes one
 * static instance whose methods can be stored in its static delegate fields, as the search-result
 * grouping method does with ??=, so one delegate object is built once and then reused.
 */
using System.Globalization;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient :
    WELVORO.Core.LiveBroker.ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    IDisposable,
    WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource,
    WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource,
    WELVORO.Core.LiveBroker.ILiveBrokerExecutionFeeSource,
    WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource,
    WELVORO.Core.LiveBroker.ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities,
    WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe,
    WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy,
    WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate,
    WELVORO.Core.LiveBroker.ILiveBrokerTradePrintStream
{
    private sealed partial class AccountSnapshot : IEquatable<InteractiveBrokersTwsClient.AccountSnapshot>
    {
        /// <summary>
        /// Folds the type contract, the version and the four array fields into one hash by repeated
        /// multiply-and-add with a fixed constant. Each array contributes its reference hash, not a
        /// hash of its elements, so two snapshots with equal contents held in different arrays will
        /// usually hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract);
            hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.version);
            hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<InteractiveBrokersTwsClient.OrderRecord[]>.Default.GetHashCode(this.owned);
            hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<InteractiveBrokersTwsClient.TrackedOrder[]>.Default.GetHashCode(this.orderEntries);
            hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<InteractiveBrokersTwsClient.ExecutionRecord[]>.Default.GetHashCode(this.executionEntries);
            // The last array is folded in the same way and the result is returned directly. The
            // default comparer hashes a null array to zero, so null fields do not throw here.
            return (hash * -1521134295) + System.Collections.Generic.EqualityComparer<InteractiveBrokersTwsClient.CommissionRecord[]>.Default.GetHashCode(this.commissionEntries);
        }
        /// <summary>
        /// An object that is not an AccountSnapshot becomes null through the as cast, so the typed
        /// overload returns false for it.
        /// </summary>
        public override bool Equals(object? obj) => this.Equals(obj as InteractiveBrokersTwsClient.AccountSnapshot);
        /// <summary>
        /// Two snapshots are equal when they share the equality contract, the version and the very
        /// same array instances. Arrays are compared by reference, so a snapshot built from copied
        /// arrays with identical elements is not equal to the source snapshot.
        /// </summary>
        public bool Equals(InteractiveBrokersTwsClient.AccountSnapshot? other)
        {
            // The same reference short-circuits to true before any field is read.
            if ((object)this == (object?)other)
            {
                return true;
            }

            // A null other is never equal. The field checks run in declaration order and stop at
            // the first mismatch.
            return ((object?)other) != null
                && this.EqualityContract == other.EqualityContract
                && System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.version, other.version)
                && System.Collections.Generic.EqualityComparer<InteractiveBrokersTwsClient.OrderRecord[]>.Default.Equals(this.owned, other.owned)
                && System.Collections.Generic.EqualityComparer<InteractiveBrokersTwsClient.TrackedOrder[]>.Default.Equals(this.orderEntries, other.orderEntries)
                && System.Collections.Generic.EqualityComparer<InteractiveBrokersTwsClient.ExecutionRecord[]>.Default.Equals(this.executionEntries, other.executionEntries)
                && System.Collections.Generic.EqualityComparer<InteractiveBrokersTwsClient.CommissionRecord[]>.Default.Equals(this.commissionEntries, other.commissionEntries);
        }
        /// <summary>
        /// Produces a new snapshot through the private copy constructor. The copy shares the same
        /// four array instances with the source, so changing an element through one is visible
        /// through the other, and the two compare equal.
        /// </summary>
        public InteractiveBrokersTwsClient.AccountSnapshot Clone18()
        {
            return new InteractiveBrokersTwsClient.AccountSnapshot(this);
        }
        /// <summary>
        /// Assigns each field directly, so the version is copied as a value and the arrays are
        /// copied as references.
        /// </summary>
        private AccountSnapshot(InteractiveBrokersTwsClient.AccountSnapshot original)
        {
            this.version = original.version;
            this.owned = original.owned;
            this.orderEntries = original.orderEntries;
            this.executionEntries = original.executionEntries;
            this.commissionEntries = original.commissionEntries;
        }
        /// <summary>
        /// Lets a snapshot be unpacked into five variables, e.g. var (v, owned, orders, execs,
        /// fees) = snapshot. It reads the public properties rather than the fields, so callers
        /// receive whatever those properties return.
        /// </summary>
        public void Deconstruct(
            out int Version,
            out InteractiveBrokersTwsClient.OrderRecord[] Owned,
            out InteractiveBrokersTwsClient.TrackedOrder[] Orders,
            out InteractiveBrokersTwsClient.ExecutionRecord[] Executions,
            out InteractiveBrokersTwsClient.CommissionRecord[] Commissions)
        {
            Version = this.Version;
            Owned = this.Owned;
            Orders = this.Orders;
            Executions = this.Executions;
            Commissions = this.Commissions;
        }
    }

    /// <summary>
    /// Pairs the request id of a subscription with the contract id it tracks, and keeps the most
    /// recent unrealized profit-and-loss value assigned for that contract.
    /// </summary>
    private sealed class DealRecord
    {
        /// <summary>
        /// Both keys are readonly and set only in the constructor, so a record's request id and
        /// conid cannot change after creation.
        /// </summary>
        private readonly int requestKey;
        private readonly long conidKey;

        public DealRecord(int requestId, long conid)
        {
            requestKey = requestId;
            conidKey = conid;
        }

        public int RequestId => requestKey;

        public long Conid => conidKey;

        /// <summary>
        /// Stays null until a value is assigned, so null means nothing has been stored for this
        /// contract yet.
        /// </summary>
        public LiveBrokerPositionUnrealizedPnl? Latest { get; set; }
    }

    /// <summary>
    /// Tracks one market-data request. The request id, symbol id, contract object and digit count
    /// are fixed at creation, while the data type, the latest bid and ask, and any failure are
    /// updated afterwards.
    /// </summary>
    private sealed class MarketDataSubscription
    {
        private readonly int requestKey;
        private readonly long symbolKey;
        private readonly TwsObject contractObject;
        private readonly int digitCount;
        /// <summary>
        /// Initialised to 1 by the constructor and replaced through MarketDataType. The class
        /// itself does not check the values that are assigned.
        /// </summary>
        private int marketDataKind;

        public MarketDataSubscription(int requestId, long symbolId, TwsObject contract, int digits)
        {
            requestKey = requestId;
            symbolKey = symbolId;
            contractObject = contract;
            digitCount = digits;
            marketDataKind = 1;
        }

        public int RequestId => requestKey;
        public long SymbolId => symbolKey;
        public TwsObject Contract => contractObject;
        public int Digits => digitCount;
        public int MarketDataType { get => marketDataKind; set => marketDataKind = value; }
        /// <summary>
        /// Bid and Ask are nullable and start as null, so a quote side that has not been set can be
        /// told apart from a zero price.
        /// </summary>
        public decimal? Bid { get; set; }
        public decimal? Ask { get; set; }
        /// <summary>
        /// Holds an API exception for this request once one is assigned. It is independent of Bid
        /// and Ask, so quotes and a failure can be present at the same time.
        /// </summary>
        public InteractiveBrokersApiException? Failure { get; set; }
    }

    /// <summary>
    /// Counts how many users share one subscription for a symbol. The contract is kept as a plain
    /// object, and the count is exposed so callers can raise and lower it.
    /// </summary>
    private sealed class ActiveSubscription
    {
        private readonly int requestKey;
        private readonly long symbolKey;
        private readonly object contractObject;
        private int referenceCount;

        public ActiveSubscription(int requestId, long symbolId, object contract)
        {
            requestKey = requestId;
            symbolKey = symbolId;
            contractObject = contract;
            // The count starts at 1, standing for the subscription that this constructor call
            // creates.
            referenceCount = 1;
        }

        public int RequestId => requestKey;
        public long SymbolId => symbolKey;
        public object Contract => contractObject;
        /// <summary>
        /// The setter accepts any value, including zero or negatives. Any lower bound is left to
        /// the code that changes it.
        /// </summary>
        public int References { get => referenceCount; set => referenceCount = value; }
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Each static field can hold a delegate over one of the instance methods below, so a LINQ
        /// call can reuse it instead of allocating a new delegate every time. A field stays null
        /// until it is assigned, as with the ??= use in the search-result grouping method.
        /// </summary>
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, bool>? SecurityTypeFilter;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, long>? ExecutionConidSelector;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, long>? ExecutionConidKeySelector;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, long>? ExecutionTimestampSelector;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, long>? ExecutionOrderIdSelector;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, string>? ExecutionIdSelector;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, long>? ExecutionSortTimeSelector;
        public static Func<object[], bool>? RowPriceParseFilter;
        public static Func<object[], string>? RowTextSelector;
        public static Func<string, bool>? UpperCaseThreeLetterFilter;
        public static Func<InteractiveBrokersTwsClient.ContractDetails, long>? ContractIdSelector;
        public static Func<InteractiveBrokersTwsClient.ContractDetails, long>? ContractKeySelector;
        public static Func<PriceIncrementRule, int>? IncrementDigitsSelector;
        public static Func<InteractiveBrokersTwsClient.ContractDetails, long>? ContractLookupIdSelector;
        public static Func<InteractiveBrokersTwsClient.ContractDetails, string>? ContractNameSelector;
        public static Func<IGrouping<string, InteractiveBrokersTwsClient.ContractDetails>, bool>? DuplicateContractGroupFilter;
        public static Func<InteractiveBrokersTwsClient.ContractDetails, DateOnly?>? ContractExpiryDateSelector;
        public static Func<InteractiveBrokersTwsClient.ContractDetails, string>? ContractDisplayNameSelector;
        public static Func<InteractiveBrokersTwsClient.ContractDetails, InteractiveBrokersSymbolSearchResult>? ContractSearchResultSelector;
        public static Func<object, bool>? ExpectedCodeFilter;
        public static Func<InteractiveBrokersSymbolSearchResult, string>? SearchResultSymbolSelector;
        public static Func<InteractiveBrokersSymbolSearchResult, long>? SearchResultConidSelector;
        public static Func<IGrouping<string, InteractiveBrokersSymbolSearchResult>, bool>? SingleConidGroupFilter;
        public static Func<IGrouping<string, InteractiveBrokersSymbolSearchResult>, InteractiveBrokersSymbolSearchResult>? FirstSearchResultSelector;
        public static Func<InteractiveBrokersSymbolSearchResult, string>? SearchResultSymbolKeySelector;
        public static Func<object, long>? RowConidSelector;
        public static Func<object[], object>? RowItemOneSelector;
        public static Func<object, PriceIncrementRule>? IncrementRuleFactory;
        public static Func<KeyValuePair<string, object>, (string, object)>? KeyValueTupleSelector;
        public static Func<PriceIncrementRule, int>? RuleIncrementDigitsSelector;
        public static Func<char, bool>? SymbolCharacterFilter;
        public static Func<DateTime>? UtcNowProvider;
        public static Func<int, object[]>? RowFactory;
        public static Func<object[], string>? RowThirdTextSelector;
        public static Func<IGrouping<string, object[]>, string>? RowGroupKeySelector;
        public static Func<IGrouping<string, object[]>, object[]>? LastRowSelector;
        public static Func<string, bool>? CurrencyCodeFilter;
        public static Func<int, object[]>? FalseFlagRowFactory;
        public static Func<int, object[]>? DefaultFlagRowFactory;
        public static Func<InteractiveBrokersTwsClient.TrackedOrder, long>? OrderUpdatedSelector;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, long>? ExecutionTimeSelector;
        public static Func<object[], string>? RowKeyTextSelector;
        public static Func<long, long, long>? SequenceIncrementer;
        public static Func<(InteractiveBrokersTwsClient.ExecutionRecord, InteractiveBrokersTwsClient.CommissionRecord), bool>? CommissionCurrencyFilter;
        public static Func<(InteractiveBrokersTwsClient.ExecutionRecord, InteractiveBrokersTwsClient.CommissionRecord), LiveBrokerExecutionFee>? ExecutionFeeSelector;
        public static Func<int, object[]>? EmptyRowFactory;
        public static Func<object[], bool>? RowFlagFilter;
        public static Func<object[], decimal?>? RowDecimalSelector;
        public static Func<string, SemaphoreSlim>? KeyedSemaphoreFactory;
        public static Func<string, SemaphoreSlim>? SecondKeyedSemaphoreFactory;
        public static Func<string, SemaphoreSlim>? ThirdKeyedSemaphoreFactory;
        public static Func<double?, bool>? NullableDoubleFilter;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, decimal>? ExecutionAmountSelector;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, decimal>? ExecutionQuantitySelector;
        public static Func<long, long, long>? LongSumSelector;
        public static Func<long, long, long>? LongMaxSelector;
        public static Func<string, object>? StringValueSelector;
        public static Func<string, object>? StringValueFactory;
        public static Func<long, bool>? PositiveLongFilter;
        public static Func<InteractiveBrokersTwsClient.DealRecord, long>? DealConidSelector;
        public static Func<object[], long>? RowLongSelector;
        public static Func<string, SemaphoreSlim>? ContractLockFactory;
        public static Func<InteractiveBrokersTwsClient.OrderRecord, int>? OwnedPositionIdSelector;
        public static Func<InteractiveBrokersTwsClient.OrderRecord, TaskCompletionSource<ProtoOAExecutionEvent>>? OwnedPositionCompletionSelector;
        public static Func<TaskCompletionSource<ProtoOAExecutionEvent>, bool>? PendingCompletionFilter;
        public static Func<TaskCompletionSource<ProtoOAExecutionEvent>, bool>? CompletedCompletionFilter;
        public static Func<TaskCompletionSource<ProtoOAExecutionEvent>, Task<ProtoOAExecutionEvent>>? CompletionTaskSelector;
        public static Func<ProtoOAExecutionEvent, bool>? ExecutionEventFilter;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, decimal>? ExecutionNotionalSelector;
        public static Func<global::Trading.OrderSnapshot, long>? OrderRecordIdSelector;
        public static Func<LiveBrokerProtectionOrder, long>? ProtectionOrderIdSelector;
        public static Func<decimal?, bool>? NullableDecimalFilter;
        public static Func<long, bool>? PositiveIdFilter;
        public static Func<string, SemaphoreSlim>? ProtectionLockFactory;
        public static Func<global::Trading.OrderBracket, bool>? PositionRecordFilter;
        public static Func<global::Trading.OrderBracket, global::Trading.OrderBracket>? PositionRecordIdentity;
        public static Func<global::Trading.OrderBracket, int>? PositionRecordIntSelector;
        public static Func<global::Trading.OrderBracket, long>? PositionRecordIdSelector;
        public static Func<global::Trading.OrderBracket, long>? PositionRecordConidSelector;
        public static Func<global::Trading.OrderBracket, long>? PositionRecordQuantitySelector;
        public static Func<global::Trading.OrderSnapshot, long>? OrderRecordConidSelector;
        public static Func<global::Trading.OrderBracket, int>? PositionRecordCountSelector;
        public static Func<global::Trading.OrderBracket, LiveBrokerOwnedEntry>? PositionRecordEntryFactory;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdSelector;
        public static Func<global::Trading.OrderSnapshot, bool>? OrderRecordFilter;
        public static Func<global::Trading.OrderSnapshot, bool>? OrderRecordActiveFilter;
        public static Func<long, long>? LongIdentitySelector;
        public static Func<int, object[]>? IndexedRowFactory;
        public static Func<global::Trading.AddLeg, long>? ExecutionRecordIdSelector;
        public static Func<global::Trading.AddLeg, string>? ExecutionRecordTextSelector;
        public static Func<string, bool>? NonEmptyKeyFilter;
        public static Func<global::Trading.ReplacementOrder, bool>? ProtectionRecordFilter;
        public static Func<global::Trading.ReplacementOrder, int>? ProtectionRecordIntSelector;
        public static Func<InteractiveBrokersTwsClient.ExecutionRecord, decimal>? ExecutionPriceSelector;
        public static Func<LiveBrokerProtectionOrder, bool>? ProtectionOrderFilter;
        public static Func<LiveBrokerProtectionOrder, bool>? ActiveProtectionOrderFilter;
        public static Func<LiveBrokerProtectionOrder, long>? ProtectionOrderConidSelector;
        public static Func<LiveBrokerProtectionOrder, decimal?>? ProtectionOrderPriceSelector;
        public static Func<LiveBrokerProtectionOrder, long>? ProtectionOrderKeySelector;
        public static Func<LiveBrokerProtectionOrder, decimal?>? ProtectionOrderQuantitySelector;
        public static Func<LiveBrokerOwnedEntry, bool>? OwnedEntryFilter;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryConidSelector;
        public static Func<string, SemaphoreSlim>? OwnedEntryLockFactory;
        public static Func<global::Trading.OrderBracket, long>? PositionRecordKeySelector;
        public static Func<global::Trading.OrderSnapshot, long>? OrderRecordKeySelector;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryTimeSelector;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntrySequenceSelector;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryOrderSelector;
        public static Func<LiveBrokerOwnedEntry, LiveBrokerOwnedEntryDto>? OwnedEntryDtoFactory;
        public static Func<LiveBrokerOwnedEntry, LiveBrokerOwnedEntryDto>? OwnedEntryDtoSelector;
        public static Func<long, long, long>? LongAddition;
        public static Func<CancellationToken, Task>? CancellationTaskFactory;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryVersionSelector;
        public static Func<long, long>? LongIncrementSelector;
        public static Func<global::Trading.ReplacementOrder, bool>? ProtectionRecordActiveFilter;
        public static Func<string, SemaphoreSlim>? OrderLockFactory;
        public static Func<LiveBrokerOwnedEntryDto, long>? OwnedEntryDtoIdSelector;
        public static Func<LiveBrokerOwnedEntryDto, LiveBrokerOwnedEntry>? OwnedEntryFromDtoFactory;
        public static Func<int, object[]>? NullRowFactory;
        /// <summary>
        /// The shared instance that the cached delegates bind to.
        /// </summary>
        public static readonly InteractiveBrokersTwsClient.DelegateCache Instance = new();

        /// <summary>
        /// True when the execution's security type equals the text from Resources.Messages.EI().
        /// String == compares ordinally and is case-sensitive.
        /// </summary>
        internal bool IsSecurityTypeMatch(InteractiveBrokersTwsClient.ExecutionRecord execution)
        {
            return execution.SecurityType == Resources.Messages.EI();
        }

        /// <summary>
        /// GetExecutionConid and GetConidKey return the same contract id through separate methods,
        /// so each can back its own cached delegate field.
        /// </summary>
        internal long GetExecutionConid(InteractiveBrokersTwsClient.ExecutionRecord execution)
        {
            return execution.Conid;
        }

        internal long GetConidKey(InteractiveBrokersTwsClient.ExecutionRecord execution)
        {
            return execution.Conid;
        }

        /// <summary>
        /// GetTimestamp, GetSortTimestamp and GetExecutionTime all return the raw Timestamp, so
        /// ordering by any of them gives the same sequence.
        /// </summary>
        internal long GetTimestamp(InteractiveBrokersTwsClient.ExecutionRecord execution)
        {
            return execution.Timestamp;
        }

        internal long GetOrderId(InteractiveBrokersTwsClient.ExecutionRecord execution)
        {
            return execution.OrderId;
        }

        internal string GetExecutionId(InteractiveBrokersTwsClient.ExecutionRecord execution)
        {
            return execution.Id;
        }

        internal long GetSortTimestamp(InteractiveBrokersTwsClient.ExecutionRecord execution)
        {
            return execution.Timestamp;
        }

        /// <summary>
        /// Reads the fifth cell as invariant-culture text and tests whether it parses as a decimal
        /// with NumberStyles.Float; the parsed value is discarded. For example, "1.5E2" and " -3.25
        /// " pass, while "1,234" fails because Float does not allow thousands separators. A row
        /// with fewer than five cells throws IndexOutOfRangeException instead of returning false.
        /// </summary>
        internal bool CanParseRowPrice(object[] row)
        {
            return decimal.TryParse(
                global::Trading.ValueReader.ToInvariantString(row[4]),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out _);
        }

        /// <summary>
        /// Returns the sixth cell as invariant-culture text, so the row must hold at least six
        /// cells.
        /// </summary>
        internal string GetRowText(object[] row)
        {
            return global::Trading.ValueReader.ToInvariantString(row[5]);
        }

        /// <summary>
        /// Accepts exactly three ASCII capitals: "USD" passes, while "usd", "US" and "US1" fail. A
        /// null argument throws on Length, unlike IsValidCurrencyCode, which returns false for
        /// null.
        /// </summary>
        internal bool IsUpperCaseThreeLetter(string value)
        {
            return value.Length == 3 && value.All(char.IsAsciiLetterUpper);
        }

        internal long GetContractId(InteractiveBrokersTwsClient.ContractDetails contract)
        {
            return contract.Id;
        }

        internal long GetContractKeyId(InteractiveBrokersTwsClient.ContractDetails contract)
        {
            return contract.Id;
        }

        /// <summary>
        /// Derives a digit count from the rule's increment through CountDecimalPlaces.
        /// GetRuleIncrementDigits performs the same computation.
        /// </summary>
        internal int GetIncrementDigits(PriceIncrementRule rule)
        {
            return InteractiveBrokersTwsClient.CountDecimalPlaces(rule.Increment);
        }

        internal long GetContractLookupId(InteractiveBrokersTwsClient.ContractDetails contract)
        {
            return contract.Id;
        }

        internal string GetContractName(InteractiveBrokersTwsClient.ContractDetails contract)
        {
            return contract.Name;
        }

        /// <summary>
        /// Returns true when the contract-name group holds more than one contract, so a
        /// single-member group yields false. Count() walks the group on each call.
        /// </summary>
        internal bool GetGroupKey(IGrouping<string, InteractiveBrokersTwsClient.ContractDetails> group)
        {
            return group.Count() > 1;
        }

        /// <summary>
        /// Prefers the exact expiry date and falls back to the expiry month. It returns null only
        /// when both are null.
        /// </summary>
        internal DateOnly? GetExpiryDate(InteractiveBrokersTwsClient.ContractDetails contract)
        {
            return contract.ExpiryDate ?? contract.ExpiryMonth;
        }

        internal string GetContractDisplayName(InteractiveBrokersTwsClient.ContractDetails contract)
        {
            return contract.Name;
        }

        /// <summary>
        /// Builds a search result from the contract's name and id. The middle argument is always
        /// taken from Resources.Messages.av() rather than from the contract.
        /// </summary>
        internal InteractiveBrokersSymbolSearchResult CreateSearchResult(InteractiveBrokersTwsClient.ContractDetails contract)
        {
            return new InteractiveBrokersSymbolSearchResult(contract.Name, Resources.Messages.av(), contract.Id);
        }

        /// <summary>
        /// Compares the value's invariant-culture text with the text from Resources.Messages.f(),
        /// ordinally and case-sensitively, so a number and its textual form are treated alike.
        /// </summary>
        internal bool MatchesExpectedCode(object value)
        {
            return global::Trading.ValueReader.ToInvariantString(value) == Resources.Messages.f();
        }

        internal string GetResultSymbol(InteractiveBrokersSymbolSearchResult result)
        {
            return result.Symbol;
        }

        /// <summary>
        /// Returns true when every result under one symbol has the same conid. Results with conids
        /// 5, 5, 5 give one distinct value and pass, while 5, 5, 7 give two and fail. The conid
        /// selector is created on first use and stored in SearchResultConidSelector.
        /// </summary>
        internal bool GetGroupKey(IGrouping<string, InteractiveBrokersSymbolSearchResult> group)
        {
            return group
                .Select(SearchResultConidSelector ??= Instance.GetResultConid)
                .Distinct()
                .Count() == 1;
        }

        internal long GetResultConid(InteractiveBrokersSymbolSearchResult result)
        {
            return result.Conid;
        }

        /// <summary>
        /// GroupBy never produces empty groups, so First does not throw on such a group. It returns
        /// the earliest result in source order.
        /// </summary>
        internal InteractiveBrokersSymbolSearchResult GetFirstResult(IGrouping<string, InteractiveBrokersSymbolSearchResult> group)
        {
            return group.First();
        }

        internal string GetResultSymbolKey(InteractiveBrokersSymbolSearchResult result)
        {
            return result.Symbol;
        }

        /// <summary>
        /// Reads a member of the value, then a member of that result, and converts the inner value
        /// to long. Both member names come from resources.
        /// </summary>
        internal long GetRowConid(object value)
        {
            return global::Trading.ValueReader.ToLong(
                global::Trading.ValueReader.ReadMember(
                    global::Trading.ValueReader.ReadMember(value, Resources.Messages.iS()),
                    Resources.Messages.hq()));
        }

        internal object GetRowItemOne(object[] row)
        {
            return row[1];
        }

        /// <summary>
        /// Builds a rule from two decimals read from the same object under two resource-supplied
        /// member names. They are passed in that order as the rule's two constructor arguments.
        /// </summary>
        internal PriceIncrementRule CreateIncrementRule(object value)
        {
            return new PriceIncrementRule(
                global::Trading.ValueReader.ReadDecimal(value, Resources.Messages.Jr()),
                global::Trading.ValueReader.ReadDecimal(value, Resources.Messages.JS()));
        }

        /// <summary>
        /// Converts a dictionary entry into a plain tuple with the key first and the value second.
        /// </summary>
        internal (string, object) ToNamedValue(KeyValuePair<string, object> pair)
        {
            return (pair.Key, pair.Value);
        }

        internal int GetRuleIncrementDigits(PriceIncrementRule rule)
        {
            return InteractiveBrokersTwsClient.CountDecimalPlaces(rule.Increment);
        }

        /// <summary>
        /// Allows ASCII letters, digits, '.' and '_'. Every character of "BRK.B" or "ES_1" passes,
        /// while '-', a space or a non-ASCII letter such as 'é' fails.
        /// </summary>
        internal bool IsSymbolCharacter(char value)
        {
            return char.IsAsciiLetterOrDigit(value) || value == '.' || value == '_';
        }

        /// <summary>
        /// Reads the clock on each call, so two calls can return different times. As a method it
        /// can be passed wherever a Func&lt;DateTime&gt; is expected.
        /// </summary>
        internal DateTime GetUtcNow()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Builds a fresh three-cell row with the request id first and two resource texts after it.
        /// </summary>
        internal object[] CreateRowValues(int requestId)
        {
            return new object[] { requestId, Resources.Messages.ph(), Resources.Messages.pI() };
        }

        /// <summary>
        /// Returns the third cell as invariant-culture text.
        /// </summary>
        internal string GetRowThirdText(object[] row)
        {
            return global::Trading.ValueReader.ToInvariantString(row[2]);
        }

        /// <summary>
        /// Selects the grouping key itself, which is the string the rows were grouped by.
        /// </summary>
        internal string GetGroupKey(IGrouping<string, object[]> group)
        {
            return group.Key;
        }

        /// <summary>
        /// Returns the last row of the group. GroupBy keeps source order within each group, so this
        /// is the row that appeared latest in the input for that key.
        /// </summary>
        internal object[] GetFirstResult(IGrouping<string, object[]> group)
        {
            return group.Last();
        }

        /// <summary>
        /// A null-safe form of the three-capital check: null, "eur" and "EURO" return false, while
        /// "EUR" returns true.
        /// </summary>
        internal bool IsValidCurrencyCode(string? value)
        {
            return value != null && value.Length == 3 && value.All(char.IsAsciiLetterUpper);
        }

        /// <summary>
        /// Both flag-row factories return a new one-cell array holding false on every call,
        /// whatever the request id.
        /// </summary>
        internal object[] CreateFalseFlagRow(int requestId)
        {
            return new object[] { false };
        }

        internal object[] CreateDefaultFlagRow(int requestId)
        {
            return new object[] { false };
        }

        /// <summary>
        /// Selects the order's Updated value so orders can be sorted or compared by it.
        /// </summary>
        internal long GetOrderUpdated(InteractiveBrokersTwsClient.TrackedOrder order)
        {
            return order.Updated;
        }

        internal long GetExecutionTime(InteractiveBrokersTwsClient.ExecutionRecord execution)
        {
            return execution.Timestamp;
        }

        /// <summary>
        /// Reads the third cell through ReadText with a resource-supplied argument, unlike
        /// GetRowThirdText, which converts the cell directly.
        /// </summary>
        internal string GetRowKeyText(object[] row)
        {
            return global::Trading.ValueReader.ReadText(row[2], Resources.Messages.hX());
        }

        /// <summary>
        /// Returns current plus one whatever the key, e.g. 41 becomes 42. It has the Func&lt;long,
        /// long, long&gt; shape of an update callback that receives a key and a current value.
        /// </summary>
        internal long IncrementSequence(long key, long current)
        {
            return current + 1L;
        }

        /// <summary>
        /// Accepts any three ASCII letters in the commission currency, upper or lower case. So
        /// "usd" passes here even though it fails IsValidCurrencyCode, and a null currency throws
        /// on Length.
        /// </summary>
        internal bool IsValidCommissionCurrency((InteractiveBrokersTwsClient.ExecutionRecord, InteractiveBrokersTwsClient.CommissionRecord) item)
        {
            return item.Item2.Currency.Length == 3 && item.Item2.Currency.All(char.IsAsciiLetter);
        }
    }
}
