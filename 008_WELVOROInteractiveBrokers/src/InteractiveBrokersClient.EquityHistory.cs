/*
 * Provides unrealized PnL, contract lookup and equity history for the broker client through JSON
 * requests. Unrealized PnL polls a per-contract endpoint until a matching value arrives. Contract
 * lookup checks the shared instrumentsByConid cache before enriching a placeholder snapshot. Both
 * equity-history methods relabel their bounds as UTC, reject reversed ranges, fetch points through
 * GetDailyEquityAsync and filter them with a range object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient :
    IInteractiveBrokersClient,
    IDisposable,
    ILiveBrokerAccountPositions,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerOwnedExitOrderProbe,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Makes up to four requests. It returns the first value above zero from an array element whose
    /// conid matches the contract. Zero, negative or missing values count as not yet available, and
    /// another attempt follows.
    /// </summary>
    private async Task<decimal> GetUnrealizedPnlAsync(PositionSnapshot contract, CancellationToken cancellationToken)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            using var document = await this.SendDocumentRequestAsync(HttpMethod.Get, $"{Resources.Messages.mu()}{contract.Conid}{Resources.Messages.Nm()}", null, cancellationToken).ConfigureAwait(false);
            foreach (var element in EnumerateArrayElements(document.RootElement))
            {
                // The conid may appear under any of several alternative field names. Elements for
                // other contracts are skipped.
                var conid = ReadOptionalLong(element, new[] { global::Resources.Messages.DG(), global::Resources.Messages.Dg(), global::Resources.Messages.DH() });
                if (conid != contract.Conid) continue;
                var value = ParseSignedDecimal(element, new[] { global::Resources.Messages.Gi(), global::Resources.Messages.mw(), global::Resources.Messages.mX() });
                if (value.HasValue && value.GetValueOrDefault() > decimal.Zero) return value.Value;
            }
            // Waits 300 ms after every failed attempt, including the last one, so a contract that
            // never yields a value costs four requests and 1.2 seconds of delay before the throw.
            await Task.Delay(300, cancellationToken).ConfigureAwait(false);
        }
        // No HTTP status is attached because every request succeeded; the failure is the absence
        // of a usable value.
        throw new InteractiveBrokersApiException(global::Resources.Messages.NN() + contract.DisplayTicker + global::Resources.Messages.Nn(), default(HttpStatusCode?), null);
    }

    /// <summary>
    /// Returns the cached snapshot when one exists. Otherwise it enriches a placeholder and stores
    /// the result.
    /// </summary>
    private async Task<PositionSnapshot> GetContractAsync(long conid, CancellationToken cancellationToken)
    {
        if (this.instrumentsByConid.TryGetValue(conid, out var cached)) return cached;
        // The placeholder uses the conid text for both string fields and zero or empty values
        // elsewhere, so EnrichContractAsync has a conid to resolve.
        var placeholder = new PositionSnapshot(
            conid,
            conid.ToString(CultureInfo.InvariantCulture),
            conid.ToString(CultureInfo.InvariantCulture),
            string.Empty,
            default(AssetClass),
            null,
            0,
            0,
            0,
            0L,
            0L,
            0L,
            0L,
            null,
            Array.Empty<BrokerPriceIncrementRule>(),
            new HashSet<NativeProviderOrderType>(),
            null);
        var resolved = await this.EnrichContractAsync(placeholder, cancellationToken);
        // GetOrAdd is keyed on the resolved conid. If a concurrent call already stored a snapshot,
        // that stored instance is returned and this one is discarded.
        return this.instrumentsByConid.GetOrAdd(resolved.Conid, resolved);
    }

    public async Task<IReadOnlyList<LiveBrokerEquityPoint>> GetEquityHistoryAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
    {
        var window = new EquityRangeFilter();
        window.FromUtc = fromUtc;
        window.ToUtc = toUtc;
        this.ThrowIfDisposed();
        // SpecifyKind relabels without converting: a local 10:00 stays 10:00 and is treated as
        // UTC.
        window.FromUtc = DateTime.SpecifyKind(window.FromUtc, DateTimeKind.Utc);
        window.ToUtc = DateTime.SpecifyKind(window.ToUtc, DateTimeKind.Utc);
        // Equal bounds pass this check, so a zero-length window is allowed.
        if (window.ToUtc < window.FromUtc) throw new ArgumentOutOfRangeException(global::Resources.Messages.NO());
        var points = await this.GetDailyEquityAsync(window.FromUtc, window.ToUtc, cancellationToken).ConfigureAwait(false);
        // Filtering uses the window's own predicate after the fetch, which narrows the daily
        // points to the requested bounds.
        return points.Where(window.IsInEquityRange).ToArray();
    }

    /// <summary>
    /// Follows the same steps as GetEquityHistoryAsync but filters with EquityPointRange and
    /// returns a List instead of an array.
    /// </summary>
    public async Task<IReadOnlyList<LiveBrokerEquityPoint>> GetDailyEquityHistoryAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
    {
        var range = new EquityPointRange();
        range.FromUtc = fromUtc;
        range.ToUtc = toUtc;
        this.ThrowIfDisposed();
        range.FromUtc = DateTime.SpecifyKind(range.FromUtc, DateTimeKind.Utc);
        range.ToUtc = DateTime.SpecifyKind(range.ToUtc, DateTimeKind.Utc);
        if (range.ToUtc < range.FromUtc) throw new ArgumentOutOfRangeException(global::Resources.Messages.NO(), global::Resources.Messages.No());
        var points = await this.GetDailyEquityAsync(range.FromUtc, range.ToUtc, cancellationToken);
        return points.Where(range.IsInRange).ToList();
    }
}
