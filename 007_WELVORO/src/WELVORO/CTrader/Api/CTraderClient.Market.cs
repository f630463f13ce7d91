/*
 * Fetches asset and asset-class lists and the account's deposit and withdrawal history through the
 * shared RunAsync and SendAsync path. Each method awaits RunAsync first, then sends a request
 * carrying the configured account ID, passing 15 and 3 as SendAsync's last two arguments. Cash
 * flow history splits the requested range into windows of at most seven days and checks each
 * returned operation for consistency. It then merges the operations from all windows and sorts
 * them.
 */
using Google.Protobuf;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    /// <summary>
    /// 604,800,000 ms is seven days (7 × 24 × 3600 × 1000), the largest span one cash flow request
    /// covers; longer ranges are split into consecutive windows.
    /// </summary>
    private const long CashFlowHistoryMaximumWindowMs = 604_800_000;

    public async Task<IReadOnlyList<ProtoOAAsset>> GetAssetsAsync(CancellationToken cancellationToken = default)
    {
        await RunAsync(cancellationToken);

        var request = new ProtoOAAssetListReq
        {
            CtidTraderAccountId = configuration.AccountId
        };

        var response = await SendAsync<ProtoOAAssetListRes>(
            request,
            ProtoOAPayloadType.ProtoOaAssetListReq,
            cancellationToken,
            15,
            3);

        // Copies the response's repeated field into a new list.
        return response.Asset.ToList();
    }

    public async Task<IReadOnlyList<ProtoOAAssetClass>> GetAssetClassesAsync(CancellationToken cancellationToken = default)
    {
        await RunAsync(cancellationToken);

        var request = new ProtoOAAssetClassListReq
        {
            CtidTraderAccountId = configuration.AccountId
        };

        var response = await SendAsync<ProtoOAAssetClassListRes>(
            request,
            ProtoOAPayloadType.ProtoOaAssetClassListReq,
            cancellationToken,
            15,
            3);

        return response.AssetClass.ToList();
    }

    public async Task<IReadOnlyList<ProtoOADepositWithdraw>> GetCashFlowHistoryAsync(
        long fromUtcTimeMs,
        long toUtcTimeMs,
        CancellationToken cancellationToken = default)
    {
        await RunAsync(cancellationToken);

        // Operations are keyed by (BalanceVersion, BalanceHistoryId) so repeats collapse to one
        // entry; the two maps below require a one-to-one pairing between the two IDs.
        var depositWithdrawsByKey = new Dictionary<(long BalanceVersion, long BalanceHistoryId), ProtoOADepositWithdraw>();
        var balanceVersionByBalanceHistoryId = new Dictionary<long, long>();
        var balanceHistoryIdByBalanceVersion = new Dictionary<long, long>();

        ValidateRange(
            fromUtcTimeMs,
            toUtcTimeMs,
            "Cash flow history end time must not be before the start time");

        var windowStart = fromUtcTimeMs;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Example: from 0 to 1,000,000,000 gives window 0–604,800,000, then
            // 604,800,001–1,000,000,000, which ends the loop; checked throws OverflowException
            // instead of wrapping near long.MaxValue.
            var windowEnd = Math.Min(toUtcTimeMs, checked(windowStart + CashFlowHistoryMaximumWindowMs));
            var request = new ProtoOACashFlowHistoryListReq
            {
                CtidTraderAccountId = configuration.AccountId,
                FromTimestamp = windowStart,
                ToTimestamp = windowEnd
            };

            var response = await SendAsync<ProtoOACashFlowHistoryListRes>(
                request,
                ProtoOAPayloadType.ProtoOaCashFlowHistoryListReq,
                cancellationToken,
                15,
                3);

            // A response must name the authenticated account; a missing or different ID rejects
            // the whole call.
            if (!response.HasCtidTraderAccountId || response.CtidTraderAccountId != configuration.AccountId)
                throw new InvalidDataException(
                    $"Cash flow history account {response.CtidTraderAccountId} does not match authenticated account {configuration.AccountId}");

            foreach (var depositWithdraw in response.DepositWithdraw)
            {
                ValidateCashFlowHistoryOperation(depositWithdraw, windowStart, windowEnd);

                // A history ID already paired with another balance version, or a version already
                // paired with another history ID below, means the data is contradictory, so the
                // call throws.
                if (balanceVersionByBalanceHistoryId.TryGetValue(
                        depositWithdraw.BalanceHistoryId,
                        out var existingBalanceVersion) &&
                    existingBalanceVersion != depositWithdraw.BalanceVersion)
                    throw new InvalidDataException(
                        $"Balance history {depositWithdraw.BalanceHistoryId} maps to multiple balance versions");

                if (balanceHistoryIdByBalanceVersion.TryGetValue(
                        depositWithdraw.BalanceVersion,
                        out var existingBalanceHistoryId) &&
                    existingBalanceHistoryId != depositWithdraw.BalanceHistoryId)
                    throw new InvalidDataException(
                        $"Balance version {depositWithdraw.BalanceVersion} maps to multiple balance history IDs");

                var key = (depositWithdraw.BalanceVersion, depositWithdraw.BalanceHistoryId);
                if (depositWithdrawsByKey.TryGetValue(key, out var existing))
                {
                    // A repeated key is accepted only if its serialized bytes equal the stored
                    // copy; an identical repeat is skipped, a differing one throws.
                    if (!existing.ToByteArray().AsSpan().SequenceEqual(depositWithdraw.ToByteArray()))
                        throw new InvalidDataException(
                            $"Cash flow operation {depositWithdraw.BalanceHistoryId} was returned with inconsistent data");

                    continue;
                }

                depositWithdrawsByKey[key] = depositWithdraw;

                balanceVersionByBalanceHistoryId[depositWithdraw.BalanceHistoryId] =
                    depositWithdraw.BalanceVersion;

                balanceHistoryIdByBalanceVersion[depositWithdraw.BalanceVersion] =
                    depositWithdraw.BalanceHistoryId;
            }

            // When from equals to, the first window is already the last, so exactly one request is
            // sent.
            if (windowEnd == toUtcTimeMs)
                break;

            // Starting one millisecond after the previous end keeps consecutive windows from
            // sharing an endpoint.
            windowStart = checked(windowEnd + 1);
        }

        // Results come back sorted by balance version, then by history ID.
        return depositWithdrawsByKey.Values
            .OrderBy(x => x.BalanceVersion)
            .ThenBy(x => x.BalanceHistoryId)
            .ToList();
    }
}
