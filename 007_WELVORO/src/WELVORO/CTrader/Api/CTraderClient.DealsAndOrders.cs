/*
 * Fetches deal history, order history and the account's deposit currency through protobuf
 * request/response messages on this partial client. Deals are paged by
 * AsyncRangeSearch.SearchAsync, which calls a local page function and keys items by DealId. Orders
 * come from a single list request that is checked for the right account and for timestamps inside
 * the range. Repeated orders are collapsed to one entry per OrderId. The deposit currency comes
 * from matching the trader's DepositAssetId against the asset list.
 */
using App.Trading;
using Google.Protobuf;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    /// <summary>
    /// The range is checked first, then the slicing, merging and maxPages limit are left to
    /// AsyncRangeSearch. Each page it asks for becomes one deal-list request.
    /// </summary>
    public async Task<IReadOnlyCollection<ProtoOADeal>> GetDealsAsync(
    long fromTs,
    long toTs,
    int pageSize,
    int? maxPages = null,
    CancellationToken ct = default)
    {
        ValidateRange(fromTs, toTs, nameof(GetDealsAsync));

        // pageSize is sent as MaxRows on every request. For example, 0 or 1001 throws before
        // anything is sent.
        if (pageSize <= 0 || pageSize > 1000)
            throw new ArgumentOutOfRangeException(nameof(pageSize));

        // This local function captures pageSize and the account id. It returns the server's
        // HasMore flag unchanged with the page, so the search can tell when a sub-range held more
        // rows than one reply.
        async Task<(IReadOnlyList<ProtoOADeal> Items, bool HasMore)> Page(
            long fromTimestamp, long toTimestamp, CancellationToken innerCt)
        {
            var req = new ProtoOADealListReq
            {
                CtidTraderAccountId = this.configuration.AccountId,
                FromTimestamp = fromTimestamp,
                ToTimestamp = toTimestamp,
                MaxRows = pageSize
            };

            var res = await this.SendAsync<ProtoOADealListRes>(
                    req,
                    ProtoOAPayloadType.ProtoOaDealListReq,
                    innerCt,
                    15,
                    3)
                .ConfigureAwait(false);

            return (res.Deal.ToList(), res.HasMore);
        }

        var result =
            await AsyncRangeSearch.SearchAsync<ProtoOADeal>(
                    Page,
                    d => d.DealId,
                    maxPages,
                    fromTs,
                    toTs,
                    nameof(GetDealsAsync),
                    ct)
                .ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Requests orders for the range with no row limit. It returns one entry per OrderId together
    /// with the server's HasMore flag.
    /// </summary>
    private async Task<(IReadOnlyList<ProtoOAOrder> Items, bool HasMore)> GetOrdersPageAsync(
    long fromTs,
    long toTs,
    CancellationToken ct)
    {
        await this.RunAsync(ct).ConfigureAwait(false);

        var res = await this.SendAsync<ProtoOAOrderListRes>(
                new ProtoOAOrderListReq
                {
                    CtidTraderAccountId = this.configuration.AccountId,
                    FromTimestamp = fromTs,
                    ToTimestamp = toTs,
                },
                ProtoOAPayloadType.ProtoOaOrderListReq,
                ct,
                15,
                3)
            .ConfigureAwait(false);

        // A reply that lacks the account id or names another account is rejected, so its orders
        // are never returned as this account's.
        if (!res.HasCtidTraderAccountId || res.CtidTraderAccountId != this.configuration.AccountId)
            throw new InvalidDataException(
                $"OrderList: unexpected CtidTraderAccountId {res.CtidTraderAccountId}, expected {this.configuration.AccountId}.");

        // the same order may come back more than once; duplicates must be byte-identical
        var byOrderId = new Dictionary<long, ProtoOAOrder>();

        // Every order is range-checked before the duplicate check. For example, two copies of
        // OrderId 42 that differ in any field throw. Identical copies just overwrite each other
        // and leave one entry.
        foreach (var o in res.Order)
        {
            ValidateUTCDate(o);

            if (byOrderId.TryGetValue(o.OrderId, out var existing) && !AreEqual(existing, o))
            {
                throw new InvalidDataException(
                    $"OrderList: different checksums for the order. " +
                    $"OrderId = {o.OrderId}");
            }

            byOrderId[o.OrderId] = o;
        }

        void ValidateUTCDate(ProtoOAOrder o)
        {
            // Both bounds are inclusive, so a timestamp equal to fromTs or toTs passes. An OrderId
            // of zero or below fails.
            if (o.OrderId <= 0
                || !o.HasUtcLastUpdateTimestamp
                || o.UtcLastUpdateTimestamp < fromTs
                || o.UtcLastUpdateTimestamp > toTs)
                throw new InvalidDataException(
                    "OrderList item missing OrderId/UtcLastUpdateTimestamp or has timestamp out of range");
        }

        // Equality means identical protobuf serialized bytes, not field-by-field comparison.
        bool AreEqual(ProtoOAOrder left, ProtoOAOrder right)
        {
            var a = left.ToByteArray();
            var b = right.ToByteArray();
            return a.AsSpan().SequenceEqual(b);
        }

        return (byOrderId.Values.ToList(), res.HasMore);
    }

    public async Task<string> GetDepositCurrencyAsync(CancellationToken ct)
    {
        var trader = await this.GetTraderAsync(ct).ConfigureAwait(false) ?? throw new InvalidDataException("GetAssets: trader is null");
        if (!trader.HasDepositAssetId || trader.DepositAssetId <= 0)
            throw new InvalidDataException("GetAssets: trader does not expose DepositAssetId (missing/invalid).");

        var assets = await this.GetAssetsAsync(ct).ConfigureAwait(false);

        // SingleOrDefault throws if two assets share the id. If no asset matches it yields null,
        // which is handled below.
        var depositAsset = assets.SingleOrDefault(a => a.AssetId == trader.DepositAssetId);
        if (depositAsset is null)
            throw new InvalidDataException($"GetAssets: deposit asset {trader.DepositAssetId} not found in ProtoOAAssetListRes.Asset list.");

        // For example, " eur " becomes "EUR" and passes, while "US$" or a null Name fails the
        // check below.
        var code = depositAsset.Name?.Trim().ToUpperInvariant();

        if (code is null || code.Length != 3 || code.Any(c => !char.IsAsciiLetterUpper(c)))
            throw new InvalidDataException($"GetAssets: deposit asset Name is not a currency code: '{depositAsset.Name}'");

        return code;
    }

}
