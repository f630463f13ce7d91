/*
 * Holds one execution report as an immutable record with value equality, text formatting, copying
 * and deconstruction, along with a cache of static delegate slots for the surrounding Interactive
 * Brokers client. Equals, GetHashCode, the copy constructor and Deconstruct all cover the same
 * fifteen backing fields, from account, contract and order through quantity, price, timestamp,
 * commission and net amount to the currency, commission currency, security type and exchange text.
 * Because Equals and GetHashCode read the same fields, two records that compare equal also hash
 * alike, so they can be used as dictionary or set keys. DelegateCache is a nested class with
 * static nullable delegate fields, which are null until something assigns them, and one shared
 * Instance. The small instance methods of that Instance serve as factories, selectors and
 * predicates, and since the fields are static, whatever is stored in them is shared by every
 * client in the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate
{
    private sealed partial record ExecutionRecord : IEquatable<ExecutionRecord>
    {
        /// <summary>
        /// Init-only, so the value can be set only in an object initializer or with-expression and
        /// never changes afterwards, which keeps the record's hash code stable while it sits in a
        /// hash-based collection.
        /// </summary>
        public string? CommissionCurrency
        {
            get
            {
                return commissionCurrency;
            }
            init
            {
                commissionCurrency = value;
            }
        }

        /// <summary>
        /// Init-only like the other properties, backed by securityType, which equality, hashing,
        /// copying and formatting read directly.
        /// </summary>
        public string? SecurityType
        {
            get
            {
                return securityType;
            }
            init
            {
                securityType = value;
            }
        }

        /// <summary>
        /// Init-only, backed by exchange, the last field compared in Equals and the last value
        /// written by AppendValues.
        /// </summary>
        public string? Exchange
        {
            get
            {
                return exchange;
            }
            init
            {
                exchange = value;
            }
        }

        /// <summary>
        /// Builds the text in three steps: two opening resource strings, then the member values,
        /// then a closing brace. A space goes before the brace only when AppendValues reports that
        /// it wrote something.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(Resources.Messages.Md());
            builder.Append(Resources.Messages.B());
            // AppendValues as shown always returns true, so the space before the closing brace is
            // always added.
            if (AppendValues(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Writes each value in declaration order, each preceded by a string from
        /// Resources.Messages, and returns whether anything was written. Reference-typed values are
        /// appended through the object overload, which appends nothing for null. Nullable numbers
        /// go through ToString, which yields an empty string when there is no value. For example, a
        /// null Contract and a Quantity of 5 give an empty slot and then "5".
        /// </summary>
        private bool AppendValues(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack if
            // formatting nested values recurses too deeply.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources.Messages.ME());
            // The cast selects Append(object?), so a null Account leaves its slot empty rather
            // than throwing.
            builder.Append((object?)Account);
            builder.Append(Resources.Messages.Me());
            // Nullable long ToString returns an empty string when Contract has no value, so a
            // record without a contract id still formats.
            builder.Append(Contract.ToString());
            builder.Append(Resources.Messages.MF());
            builder.Append(Order.ToString());
            builder.Append(Resources.Messages.Mf());
            builder.Append((object?)Reference);
            builder.Append(Resources.Messages.MG());
            builder.Append(Parent.ToString());
            builder.Append(Resources.Messages.BQ());
            builder.Append((object?)Side);
            builder.Append(Resources.Messages.Mg());
            builder.Append(Quantity.ToString());
            builder.Append(Resources.Messages.Cj());
            builder.Append(Price.ToString());
            builder.Append(Resources.Messages.MH());
            builder.Append(Timestamp.ToString());
            builder.Append(Resources.Messages.Mh());
            builder.Append(Commission.ToString());
            builder.Append(Resources.Messages.MI());
            builder.Append(NetAmount.ToString());
            builder.Append(Resources.Messages.Bj());
            builder.Append((object?)Currency);
            builder.Append(Resources.Messages.Mi());
            builder.Append((object?)CommissionCurrency);
            builder.Append(Resources.Messages.Gt());
            builder.Append((object?)SecurityType);
            builder.Append(Resources.Messages.lM());
            builder.Append((object?)Exchange);
            return true;
        }

        /// <summary>
        /// Starts from the hash of EqualityContract and then, for each of the fifteen fields in
        /// turn, multiplies the running hash by a fixed constant and adds the field's hash. The
        /// field order therefore affects the result. A null field contributes 0 through the default
        /// comparer, so records that differ only in which field is null usually still hash
        /// differently.
        /// </summary>
        public override int GetHashCode()
        {
            // Seeding with the runtime type keeps this hash consistent with Equals, which also
            // compares EqualityContract.
            var hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
            hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(account!);
            hash = hash * -1521134295 + EqualityComparer<long?>.Default.GetHashCode(contract);
            hash = hash * -1521134295 + EqualityComparer<long?>.Default.GetHashCode(order);
            hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(reference!);
            hash = hash * -1521134295 + EqualityComparer<long?>.Default.GetHashCode(parent);
            hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(side!);
            // Decimal equality ignores scale, so quantities of 1.0 and 1.00 compare equal and hash
            // alike.
            hash = hash * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(quantity);
            hash = hash * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(price);
            hash = hash * -1521134295 + EqualityComparer<ExactTime?>.Default.GetHashCode(timestamp);
            hash = hash * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(commission);
            hash = hash * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(netAmount);
            hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(currency!);
            hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(commissionCurrency!);
            hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(securityType!);
            hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(exchange!);
            return hash;
        }

        /// <summary>
        /// Returns true for the same reference. Otherwise it requires a non-null record of the same
        /// EqualityContract whose fifteen fields all match under their default comparers, and it
        /// stops at the first mismatch. Null string fields equal only null, so a record with a null
        /// Exchange differs from one with an empty Exchange.
        /// </summary>
        public bool Equals(ExecutionRecord? other)
        {
            // This reference shortcut skips the field comparisons when a record is compared with
            // itself.
            if ((object)this == other)
            {
                return true;
            }
            return other is not null
                && EqualityContract == other.EqualityContract
                && EqualityComparer<string?>.Default.Equals(account, other.account)
                && EqualityComparer<long?>.Default.Equals(contract, other.contract)
                && EqualityComparer<long?>.Default.Equals(order, other.order)
                && EqualityComparer<string?>.Default.Equals(reference, other.reference)
                && EqualityComparer<long?>.Default.Equals(parent, other.parent)
                && EqualityComparer<string?>.Default.Equals(side, other.side)
                && EqualityComparer<decimal?>.Default.Equals(quantity, other.quantity)
                && EqualityComparer<decimal?>.Default.Equals(price, other.price)
                && EqualityComparer<ExactTime?>.Default.Equals(timestamp, other.timestamp)
                && EqualityComparer<decimal?>.Default.Equals(commission, other.commission)
                && EqualityComparer<decimal?>.Default.Equals(netAmount, other.netAmount)
                && EqualityComparer<string?>.Default.Equals(currency, other.currency)
                && EqualityComparer<string?>.Default.Equals(commissionCurrency, other.commissionCurrency)
                && EqualityComparer<string?>.Default.Equals(securityType, other.securityType)
                && EqualityComparer<string?>.Default.Equals(exchange, other.exchange);
        }

        /// <summary>
        /// Returns a separate record holding the same field values through the private copy
        /// constructor. Every field is a string or a nullable value, so changing the copy through a
        /// with-expression cannot change the source.
        /// </summary>
        public ExecutionRecord Clone2()
        {
            return new ExecutionRecord(this);
        }

        /// <summary>
        /// Copies the backing fields directly rather than going through the init accessors. Any new
        /// field added to the record must also be copied here, and added to Equals, GetHashCode,
        /// AppendValues and Deconstruct, or copies and comparisons will silently drop it.
        /// </summary>
        private ExecutionRecord(ExecutionRecord original)
        {
            account = original.account;
            contract = original.contract;
            order = original.order;
            reference = original.reference;
            parent = original.parent;
            side = original.side;
            quantity = original.quantity;
            price = original.price;
            timestamp = original.timestamp;
            commission = original.commission;
            netAmount = original.netAmount;
            currency = original.currency;
            commissionCurrency = original.commissionCurrency;
            securityType = original.securityType;
            exchange = original.exchange;
        }

        /// <summary>
        /// Reads the values through the public properties and returns them in declaration order. A
        /// positional pattern or deconstructing assignment must therefore list fifteen targets in
        /// exactly this order, for example account, contract and order first and exchange last.
        /// </summary>
        public void Deconstruct(out string? account, out long? contract, out long? order, out string? reference, out long? parent, out string? side, out decimal? quantity, out decimal? price, out ExactTime? timestamp, out decimal? commission, out decimal? netAmount, out string? currency, out string? commissionCurrency, out string? securityType, out string? exchange)
        {
            account = Account;
            contract = Contract;
            order = Order;
            reference = Reference;
            parent = Parent;
            side = Side;
            quantity = Quantity;
            price = Price;
            timestamp = Timestamp;
            commission = Commission;
            netAmount = NetAmount;
            currency = Currency;
            commissionCurrency = CommissionCurrency;
            securityType = SecurityType;
            exchange = Exchange;
        }
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Each static slot starts as null and keeps whatever delegate is stored in it for the life
        /// of the process, shared across all client instances. Code that reads a slot has to handle
        /// the unassigned case.
        /// </summary>
        public static Func<string, RequestPacer>? SessionFactory;
        public static Func<string, AccountInfo>? QuoteRequestFactory;
        public static Func<string, AccountInfo>? DepthRequestFactory;
        public static Func<LiveBrokerEquityPoint, DateTime>? EquityPointTime;
        public static Func<char, bool>? IsLetter;
        public static Func<string, AccountEntryCache>? HistoryRequestFactory;
        public static Func<KeyValuePair<string, AccountValues>, string>? PairKey;
        public static Func<KeyValuePair<string, AccountValues>, AccountValues>? PairValue;
        public static Func<decimal?, bool>? DecimalHasValue;
        public static RemoteCertificateValidationCallback? CertificateValidator;
        public static Func<long, bool>? IsPositiveOrderId;
        public static Func<long, bool>? IsPositiveDealId;
        public static Func<InteractiveBrokersMarketDataRoute, long>? DataConidOfRoute;
        public static Func<IGrouping<long, InteractiveBrokersMarketDataRoute>, long>? GroupConid;
        public static Func<IGrouping<long, InteractiveBrokersMarketDataRoute>, InteractiveBrokersMarketDataRoute[]>? GroupRoutes;
        public static Func<InstrumentAlias, string>? SymbolFromRecord;
        public static Func<JsonElement, int>? JsonElementToInt;
        public static Func<string, string>? IdentityString;
        public static Func<PositionSnapshot, bool>? IsActiveRecord;
        public static Func<PositionSnapshot, int>? RecordIndex;
        public static Func<string, SemaphoreSlim>? CreateSemaphore;
        public static Func<string, RequestPacer>? SessionFactoryAlt;
        public static Func<string, RequestPacer>? SessionFactoryOther;
        public static Func<DateTime>? UtcNow;
        public static Func<BrokerPriceIncrementRule, PriceIncrementRule>? ToRule;
        public static Func<ProtoOAOrder, long>? OrderIdOne;
        public static Func<ProtoOAOrder, long>? OrderIdTwo;
        public static Func<ProtoOADeal, long>? DealIdOne;
        public static Func<ProtoOADeal, long>? DealIdTwo;
        public static Func<long, bool>? IsPositiveEntryId;
        public static Func<long, bool>? IsPositiveParentId;
        public static Func<TrackedOrderSnapshot, bool>? IsOrderSnapshotActive;
        public static Func<TrackedOrderSnapshot, long>? OrderSnapshotId;
        public static Func<Trading.OrderOwnership, bool>? IsTradeDealActive;
        public static Func<Trading.OrderOwnership, long>? TradeDealId;
        public static Func<Trading.OrderReference, bool>? IsProtectionEntryActive;
        public static Func<Trading.OrderReference, long>? ProtectionEntryId;
        public static Func<Trading.CloseOrder, bool>? IsExitOrderActive;
        public static Func<Trading.CloseOrder, long>? ExitOrderId;
        public static Func<Trading.OrderOwnership, bool>? IsTradeDealMatch;
        public static Func<Trading.OrderOwnership, string>? TradeDealSymbol;
        public static Func<Trading.OrderReference, bool>? IsProtectionMatch;
        public static Func<Trading.OrderReference, string>? ProtectionSymbol;
        public static Func<ProtoOAOrder, long>? OrderIdThree;
        public static Func<Trading.OrderReference, bool>? IsProtectionEntryLive;
        public static Func<Trading.OrderReference, long>? ProtectionEntryLiveId;
        public static Func<TrackedOrderSnapshot, bool>? IsOrderSnapshotLive;
        public static Func<TrackedOrderSnapshot, long>? OrderSnapshotLiveId;
        public static Func<char, bool>? IsLetterAlt;
        public static Func<ProtoOAOrder, bool>? IsOrderWithTimestamp;
        public static Func<InteractiveBrokersSymbolSearchResult, string>? SearchResultSymbol;
        public static Func<ProtoOADeal, long>? DealIdThree;
        public static Func<ProtoOADeal, long>? DealIdFour;
        public static Func<ProtoOADeal, long>? DealIdFive;
        public static Func<ProtoOAPosition, long>? PositionIdOf;
        public static Func<long, bool>? IsPositiveFillId;
        public static Func<long, int, int>? AddIntegers;
        public static Func<long, long>? IdentityLong;
        public static Func<ProtoOAOrder, long>? OrderIdFour;
        public static Func<Trading.OrderSnapshot, bool>? IsPendingOrderActive;
        public static Func<Trading.OrderSnapshot, bool>? IsPendingOrderLive;
        public static Func<ProtoOAOrder, bool>? IsOrderFilled;
        public static Func<PositionSnapshot, long>? PositionEntryId;
        public static Func<JsonElement, bool>? IsJsonTrue;
        public static Func<JsonElement, bool>? IsJsonLive;
        public static Func<PositionSnapshot, long>? PositionEntryIdAlt;
        public static Func<PositionSnapshot, long>? PositionEntryIdOther;
        public static Func<BrokerPriceIncrementRule, decimal>? PriceSpecDecimal;
        public static Func<JsonElement, string>? JsonElementToString;
        public static Func<string, bool>? IsNonEmptyString;
        public static Func<string, string>? TrimmedString;
        public static Func<ValueTuple<long, long?, string>, bool>? IsValidTupleKey;
        public static Func<ProtoOAOrder, long>? OrderIdFive;
        public static Func<long, bool>? IsPositiveFillKey;
        public static Func<Trading.OrderSnapshot, long>? PendingOrderId;
        public static Func<Trading.OrderSnapshot, long>? PendingOrderIdAlt;
        public static Func<LiveBrokerProtectionOrder, long>? ProtectionOrderId;
        public static Func<LiveBrokerProtectionOrder, long>? ProtectionOrderIdAlt;
        public static Func<long, bool>? IsPositiveProtectionId;
        public static Func<Trading.OrderBracket, long>? OwnedPositionId;
        public static Func<Trading.OrderBracket, bool>? IsOwnedPositionActive;
        public static Func<Trading.OrderBracket, Trading.OrderBracket>? OwnedPositionSelf;
        public static Func<Trading.OrderBracket, int>? OwnedPositionRank;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryId;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdAlt;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdOther;
        public static Func<Trading.OrderBracket, int>? OwnedPositionRankAlt;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdThird;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdFourth;
        public static Func<Trading.OrderSnapshot, bool>? IsPendingOrderOwned;
        public static Func<Trading.OrderSnapshot, bool>? IsPendingOrderOwnedAlt;
        public static Func<Trading.AddLeg, long>? EntrySourceId;
        public static Func<Trading.AddLeg, Trading.ReplacementOrder>? EntrySourceToEntry;
        public static Func<List<Trading.ReplacementOrder>, IEnumerable<Trading.ReplacementOrder>>? FlattenEntries;
        public static Func<Trading.ReplacementOrder, bool>? IsRiskEntryActive;
        public static Func<ProtoOAOrder, bool>? IsOrderOwned;
        public static Func<LiveBrokerOwnedEntry, bool>? IsOwnedEntryActive;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdFifth;
        public static Func<Trading.OrderBracket, long>? OwnedPositionIdAlt;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdSixth;
        public static Func<Trading.OrderSnapshot, long>? PendingOrderIdThird;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdSeventh;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdEighth;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdNinth;
        public static Func<LiveBrokerOwnedEntry, LiveBrokerOwnedEntryDto>? OwnedEntryToDto;
        public static Func<LiveBrokerOwnedEntry, LiveBrokerOwnedEntryDto>? OwnedEntryToDtoAlt;
        public static Func<CancellationToken, Task>? CancelToken;
        public static Func<LiveBrokerOwnedEntry, long>? OwnedEntryIdTenth;
        public static Func<long, long>? LongIdentity;
        public static Func<Trading.ReplacementOrder, bool>? IsRiskEntryLive;
        public static Func<LiveBrokerOwnedEntryDto, long>? OwnedDtoId;
        public static Func<LiveBrokerOwnedEntryDto, LiveBrokerOwnedEntry>? DtoToOwnedEntry;
        public static Func<KeyValuePair<long, string>, long>? LongPairKey;
        public static Func<long, ConcurrentDictionary<long, long>>? ConcurrentDictionaryFactory;
        public static Func<string, bool>? IsNonEmptyText;
        public static Func<char, bool>? IsLetterTwo;
        public static Func<JsonElement, bool>? IsJsonFlag;
        public static Func<JsonElement, string>? JsonElementText;
        public static Func<JsonElement, bool>? IsJsonFlagAlt;
        public static Func<JsonElement, string>? JsonElementTextAlt;
        public static Func<JsonElement, bool>? IsJsonFlagOther;
        public static Func<string, SemaphoreSlim>? CreateSemaphoreAlt;
        public static Func<JsonElement, bool>? IsJsonFlagThird;
        public static Func<JsonElement, string>? JsonElementTextThird;
        public static Func<string, bool>? IsNonEmptyTextAlt;
        public static Func<string, string>? TrimmedTextAlt;
        public static Func<JsonElement, JsonElement>? JsonElementIdentity;
        public static Func<string, bool>? IsNonEmptyTextThird;
        public static Func<string, bool>? IsNonEmptyTextFourth;
        public static Func<string, string>? TrimmedTextThird;
        public static Func<decimal?, bool>? IsDecimalSet;
        public static Func<ValueTuple<long, bool>, bool>? IsPositiveTupleFlag;
        /// <summary>
        /// The single instance whose methods below provide delegate targets. Being static readonly,
        /// it is created once per process and never replaced.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        /// <summary>
        /// Ignores the key and builds a new RequestPacer from the static SessionCacheLifetime, so
        /// every call gives a fresh pacer with the same lifetime setting. The string parameter
        /// exists only so the method fits a Func&lt;string, RequestPacer&gt; slot.
        /// </summary>
        internal RequestPacer MakeSession(string key)
        {
            return new RequestPacer(SessionCacheLifetime);
        }

        /// <summary>
        /// Ignores the key and returns a new empty AccountInfo on every call.
        /// </summary>
        internal AccountInfo MakeQuoteRequest(string key)
        {
            return new AccountInfo();
        }

        /// <summary>
        /// Same behaviour as MakeQuoteRequest: the key is unused and each call returns a new
        /// AccountInfo.
        /// </summary>
        internal AccountInfo MakeDepthRequest(string key)
        {
            return new AccountInfo();
        }

        /// <summary>
        /// Selects the point's TimeUtc, a shape that suits ordering or grouping equity points by
        /// time.
        /// </summary>
        internal DateTime GetEquityTime(LiveBrokerEquityPoint point)
        {
            return point.TimeUtc;
        }

        /// <summary>
        /// Accepts only the ASCII range 'A' through 'Z'. For example, 'Q' gives true, while 'q',
        /// '7' and accented capitals such as 'É' give false.
        /// </summary>
        internal bool IsUpperLetter(char value)
        {
            return value >= 'A' && value <= 'Z';
        }

        /// <summary>
        /// Ignores the key and returns a new AccountEntryCache, so each caller that uses it as a
        /// factory gets its own cache.
        /// </summary>
        internal AccountEntryCache MakeHistoryRequest(string key)
        {
            return new AccountEntryCache();
        }

        /// <summary>
        /// Key selector for dictionary entries, typically used with ToDictionary or a projection
        /// over account values.
        /// </summary>
        internal string GetPairKey(KeyValuePair<string, AccountValues> pair)
        {
            return pair.Key;
        }

        /// <summary>
        /// Value selector paired with GetPairKey, returning the AccountValues of the entry
        /// unchanged.
        /// </summary>
        internal AccountValues GetPairValue(KeyValuePair<string, AccountValues> pair)
        {
            return pair.Value;
        }

        /// <summary>
        /// True for any present value, including 0m and negatives. Only null gives false.
        /// </summary>
        internal bool CheckDecimalValue(decimal? value)
        {
            return value.HasValue;
        }

        /// <summary>
        /// Returns true only when the TLS handshake reported no SslPolicyErrors. A name mismatch,
        /// an unavailable certificate or a chain error makes it return false. The sender,
        /// certificate and chain arguments are not consulted.
        /// </summary>
        internal bool AcceptAnyCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Strictly positive test: 1 passes, while 0 and -1 fail, so zero ids are treated the same
        /// as negative ones.
        /// </summary>
        internal bool IsPositive(long value)
        {
            return value > 0L;
        }

        /// <summary>
        /// Same rule as IsPositive: only values greater than zero return true.
        /// </summary>
        internal bool IsPositiveValue(long value)
        {
            return value > 0L;
        }

        /// <summary>
        /// Projects a route to its DataConid, a shape that fits keying or grouping routes by that
        /// id.
        /// </summary>
        internal long GetDataConid(InteractiveBrokersMarketDataRoute route)
        {
            return route.DataConid;
        }
    }
}
