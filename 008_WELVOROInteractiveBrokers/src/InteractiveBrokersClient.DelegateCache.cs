/*
 * Supplies small named functions over broker data: selectors for conids, order ids, volumes and
 * timestamps, tests on JSON values, and bracket and role checks. It also provides a factory for
 * per-key locks. Several members return the same field under different names. None of them keeps
 * state, so each result depends only on its argument.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// GetConidValue and GetConidKey both return the contract's Conid.
        /// </summary>
        internal long GetConidValue(PositionSnapshot contract) => contract.Conid;

        internal long GetConidKey(PositionSnapshot contract) => contract.Conid;

        /// <summary>
        /// GetString throws InvalidOperationException for kinds other than String and Null, so the
        /// two string getters below suit elements that already passed IsStringValue.
        /// </summary>
        internal bool IsStringValue(JsonElement element) => element.ValueKind == JsonValueKind.String;

        internal bool IsNotStringValue(JsonElement element) => element.ValueKind != JsonValueKind.String;

        internal string GetStringValue(JsonElement element) => element.GetString()!;

        internal string GetStringContent(JsonElement element) => element.GetString()!;

        /// <summary>
        /// True for numbers, objects, JSON null and every other non-string kind, and for strings
        /// that are empty or whitespace only.
        /// </summary>
        internal bool IsBlankString(JsonElement element) =>
            element.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(element.GetString());

        /// <summary>
        /// Ends a wait on the first order the gateway returns, whatever its state.
        /// </summary>
        internal bool AcceptAllOrders(ProtoOAOrder order) => true;

        /// <summary>
        /// A link without a parent order is a parent itself.
        /// </summary>
        internal bool GetFlag((long, long?, string) link) => link.Item2 is null;

        /// <summary>
        /// Apart from GetOwnedFilledVolume, every selector in this group returns the entry's
        /// OrderId.
        /// </summary>
        internal long GetOwnedOrderId(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedFilledVolume(LiveBrokerOwnedEntry entry) => entry.FilledVolume;

        internal long GetOwnedEntryId(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedKey(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedIdentifier(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedIdValue(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedOrderNumber(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedOrderToken(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedOrderRef(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedSequenceId(LiveBrokerOwnedEntry entry) => entry.OrderId;

        /// <summary>
        /// Copies only the order id and the filled volume into the transfer object.
        /// </summary>
        internal LiveBrokerOwnedEntryDto ToDto(LiveBrokerOwnedEntry entry) =>
            new() { OrderId = entry.OrderId, FilledVolume = entry.FilledVolume };

        /// <summary>
        /// IsDefined filters out null brackets, and ReturnSelf then passes the remaining ones on as
        /// non-null.
        /// </summary>
        internal bool IsDefined(OrderBracket? bracket) => bracket is not null;

        internal OrderBracket ReturnSelf(OrderBracket? bracket) => bracket!;

        /// <summary>
        /// GetSide and GetDefinitionSide both return Side, and the two entry-id selectors below
        /// both return EntryOrderId.
        /// </summary>
        internal int GetSide(OrderBracket bracket) => bracket.Side;

        internal int GetDefinitionSide(OrderBracket bracket) => bracket.Side;

        internal long GetDefinitionEntryId(OrderBracket bracket) => bracket.EntryOrderId;

        internal long GetDefinitionEntryKey(OrderBracket bracket) => bracket.EntryOrderId;

        /// <summary>
        /// The stop-loss leg; the take-profit leg is the secondary one.
        /// </summary>
        internal bool IsPrimaryRole(Trading.OrderSnapshot leg) => leg.Role == Resources.Messages.CU();

        /// <summary>
        /// Roles are compared with ==, an ordinal and case-sensitive match against the
        /// Resources.Messages strings. The two Matches methods repeat the same two tests.
        /// </summary>
        internal bool IsSecondaryRole(Trading.OrderSnapshot leg) => leg.Role == Resources.Messages.CV();

        internal bool MatchesPrimaryRole(Trading.OrderSnapshot order) => order.Role == Resources.Messages.CU();

        internal bool MatchesSecondaryRole(Trading.OrderSnapshot order) => order.Role == Resources.Messages.CV();

        internal long GetRoleEntryId(Trading.OrderSnapshot order) => order.EntryOrderId;

        internal long GetKindEntryId(AddLeg leg) => leg.EntryOrderId;

        /// <summary>
        /// Carries over the role, price and volume, and drops EntryOrderId.
        /// </summary>
        internal ReplacementOrder ToLevel(AddLeg leg) => new(leg.Role, leg.Price, leg.Volume);

        internal IEnumerable<ReplacementOrder> AsLevelSequence(List<ReplacementOrder> levels) => levels;

        /// <summary>
        /// A zero or negative volume fails both volume tests.
        /// </summary>
        internal bool HasVolume(ReplacementOrder order) => order.Volume > 0L;

        internal bool HasLevelVolume(ReplacementOrder order) => order.Volume > 0L;

        /// <summary>
        /// Ignores the token and returns a task that has already completed.
        /// </summary>
        internal Task CompletedTask(CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// Orders without a parent come first, so a bracket's parent is mapped before its legs.
        /// </summary>
        internal int ClassifyResponse(JsonElement order) =>
            order.ValueKind == JsonValueKind.Object
            && new[] { Resources.Messages.fs(), Resources.Messages.fT(), Resources.Messages.ft(), Resources.Messages.fU() }
                .Any(name => order.TryGetProperty(name, out _))
                ? 1
                : 0;

        /// <summary>
        /// Selects a deal's execution time, id and filled volume, and a position's last update
        /// time.
        /// </summary>
        internal long GetDealTimestamp(ProtoOADeal deal) => deal.ExecutionTimestamp;

        internal long GetDealIdValue(ProtoOADeal deal) => deal.DealId;

        internal long GetDealVolume(ProtoOADeal deal) => deal.FilledVolume;

        internal long GetPositionUpdateTime(ProtoOAPosition position) => position.UtcLastUpdateTimestamp;

        /// <summary>
        /// Zero counts as non-positive, so an id of 0 is treated the same as a negative one.
        /// </summary>
        internal bool IsNonPositive(long id) => id <= 0L;

        /// <summary>
        /// The key is ignored. Each call makes a new semaphore with one free slot and a maximum of
        /// one, so it admits one holder at a time.
        /// </summary>
        internal SemaphoreSlim MakeSemaphore(string key) => new(1, 1);
    }
}
