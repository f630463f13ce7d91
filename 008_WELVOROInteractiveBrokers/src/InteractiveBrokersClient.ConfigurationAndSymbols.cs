/*
 * Normalizes the client's configuration and turns broker symbols and JSON position payloads into
 * the client's own request and snapshot types. All members are static helpers with no shared
 * state. NormalizeConfiguration cleans raw settings, and ParseBaseUrl validates the resulting
 * address. ParseInstrument builds a ContractRequest with route and alias candidates from a
 * requested symbol. ExtractSymbol and ParsePositions read JSON elements and reject or skip entries
 * that are malformed or contradictory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Reads up to three symbol properties and returns their agreed value, trimmed and upper-cased,
    /// or null when none is present. A missing or JSON-null property is ignored, but a non-string
    /// or blank one throws. Two properties whose normalized values differ also throw, so " abc "
    /// and "ABC" agree while "ABC" and "ABD" do not.
    /// </summary>
    private static string? ExtractSymbol(JsonElement element)
    {
        var candidates = new List<string>();
        var keys = new[] { Resources.Messages.Dq(), Resources.Messages.DR(), Resources.Messages.Db() };
        for (var index = 0; index < keys.Length; index++)
        {
            var key = keys[index];
            if (!element.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            {
                throw new InteractiveBrokersApiException(Resources.Messages.EJ(), null, null);
            }

            candidates.Add(value.GetString()!.Trim().ToUpperInvariant());
        }

        if (candidates.Distinct(StringComparer.Ordinal).Count() > 1)
        {
            throw new InteractiveBrokersApiException(Resources.Messages.Ej(), null, null);
        }

        return candidates.FirstOrDefault();
    }

    /// <summary>
    /// Returns a new instance and leaves the input untouched. Blank optional strings become null,
    /// BaseUrl loses trailing slashes (an unset BaseUrl becomes empty), AccountCode is upper-cased,
    /// and every flag is copied unchanged.
    /// </summary>
    private static InteractiveBrokersConfiguration NormalizeConfiguration(InteractiveBrokersConfiguration configuration) => new()
    {
        BaseUrl = configuration.BaseUrl?.Trim().TrimEnd('/') ?? string.Empty,
        WebSocketUrl = string.IsNullOrWhiteSpace(configuration.WebSocketUrl) ? null : configuration.WebSocketUrl.Trim(),
        AccountCode = configuration.AccountCode?.Trim().ToUpperInvariant() ?? string.Empty,
        IsDemo = configuration.IsDemo,
        AccessToken = string.IsNullOrWhiteSpace(configuration.AccessToken) ? null : configuration.AccessToken.Trim(),
        SessionCookie = string.IsNullOrWhiteSpace(configuration.SessionCookie) ? null : configuration.SessionCookie.Trim(),
        CsrfToken = string.IsNullOrWhiteSpace(configuration.CsrfToken) ? null : configuration.CsrfToken.Trim(),
        AllowInsecureTls = configuration.AllowInsecureTls,
        ConfirmPaperStopOrderDisclosure = configuration.ConfirmPaperStopOrderDisclosure,
        ConfirmOrdersWithoutMarketData = configuration.ConfirmOrdersWithoutMarketData,
        ResizeProtectionAfterOutsideTrade = configuration.ResizeProtectionAfterOutsideTrade,
        CryptoOnly = configuration.CryptoOnly,
    };

    /// <summary>
    /// Throws InvalidOperationException unless the value is an absolute URI with a host and one of
    /// two accepted schemes. Embedded user info is always rejected, and plain HTTP is accepted only
    /// for loopback hosts.
    /// </summary>
    private static Uri ParseBaseUrl(string configuredBaseUrl)
    {
        var value = configuredBaseUrl.Trim();
        // A suffix is appended whenever the value does not end with '/', before the value is
        // parsed.
        if (!value.EndsWith('/')) value += Resources.Messages.EK();
        var invalid = !Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host);
        if (!invalid)
        {
            var scheme = uri!.Scheme;
            var supportedScheme = scheme == Resources.Messages.Ek() || scheme == Resources.Messages.EL();
            invalid = !supportedScheme;
        }
        if (invalid)
            throw new InvalidOperationException(Resources.Messages.El() + configuredBaseUrl + Resources.Messages.EM());
        if (!string.IsNullOrEmpty(uri!.UserInfo))
            throw new InvalidOperationException(Resources.Messages.Em());
        if (uri.Scheme == Uri.UriSchemeHttp && !IsLoopbackUri(uri))
            throw new InvalidOperationException(Resources.Messages.EN());
        return uri;
    }

    /// <summary>
    /// Uri.IsLoopback covers local host names and loopback addresses. The IPAddress check is a
    /// second test of the host text as a literal address.
    /// </summary>
    private static bool IsLoopbackUri(Uri uri)
    {
        if (uri.IsLoopback) return true;
        return IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
    }

    /// <summary>
    /// Classifies the normalized symbol by suffix or shape, with equity as the fallback. It then
    /// derives the canonical name, exchange, currency, ordered routes and lookup aliases from that
    /// class.
    /// </summary>
    private static ContractRequest ParseInstrument(string requestedSymbol)
    {
        var normalized = NormalizeSymbol(requestedSymbol).ToUpperInvariant();
        var canonical = normalized;
        var assetClass = AssetClass.Equity;
        var exchange = Resources.Messages.aX();
        string? currency = null;

        if (normalized.EndsWith(Resources.Messages.O(), StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(Resources.Messages.n(), StringComparison.OrdinalIgnoreCase))
        {
            assetClass = AssetClass.Crypto;
            exchange = Resources.Messages.f();
            // Drops the last four characters of the symbol to form the canonical base.
            canonical = normalized.Substring(0, normalized.Length - 4);
        }
        else if (normalized.EndsWith(Resources.Messages.aC(), StringComparison.OrdinalIgnoreCase)
                 || normalized.EndsWith(Resources.Messages.ac(), StringComparison.OrdinalIgnoreCase)
                 || normalized.EndsWith(Resources.Messages.aD(), StringComparison.OrdinalIgnoreCase))
        {
            assetClass = AssetClass.Equity;
            exchange = Resources.Messages.Df();
            // Keeps everything before the last '.', so a symbol with several dots loses only its
            // final segment.
            canonical = normalized.Substring(0, normalized.LastIndexOf('.'));
        }
        else if (normalized.Length == 6 && EligibleVenueCodes.Contains(normalized.Substring(0, 3)) && EligibleVenueCodes.Contains(normalized.Substring(3)))
        {
            assetClass = AssetClass.Forex;
            exchange = Resources.Messages.EI();
            currency = normalized.Substring(3);
        }

        // Removes both separator strings from the canonical name before the crypto currency check
        // and route building.
        canonical = canonical.Replace(Resources.Messages.EK(), string.Empty, StringComparison.Ordinal).Replace(Resources.Messages.aE(), string.Empty, StringComparison.Ordinal);
        // For crypto, a currency is inferred only from a six-character canonical made of two
        // different eligible codes. For "AAABBB" it is "BBB", and "AAAAAA" gets none.
        if (assetClass == AssetClass.Crypto && canonical.Length == 6
            && EligibleVenueCodes.Contains(canonical.Substring(0, 3)) && EligibleVenueCodes.Contains(canonical.Substring(3))
            && canonical.Substring(0, 3) != canonical.Substring(3))
        {
            currency = canonical.Substring(3);
        }

        var routes = new List<InstrumentAlias>();
        // Forex routes are tried as the full pair, then the three-character base, then the base
        // joined to the currency with a separator, all on the same exchange.
        if (assetClass == AssetClass.Forex && currency != null)
        {
            routes.Add(new InstrumentAlias(canonical, exchange));
            routes.Add(new InstrumentAlias(canonical.Substring(0, 3), exchange));
            routes.Add(new InstrumentAlias(canonical.Substring(0, 3) + Resources.Messages.aE() + currency, exchange));
        }
        else
        {
            routes.Add(new InstrumentAlias(canonical, exchange));
            // The second route repeats the canonical name with no exchange, as a wider fallback
            // after the exchange-specific route.
            routes.Add(new InstrumentAlias(canonical, null));
        }

        var aliases = new[] { normalized, exchange + Resources.Messages.E() + canonical };
        return new ContractRequest(normalized, canonical, exchange, assetClass, currency, routes, aliases);
    }

    private static string NormalizeSymbol(string requestedSymbol)
        => NativeEngine.NormalizeInteractiveBrokersSymbol(requestedSymbol);

    /// <summary>
    /// Builds one snapshot per usable holding in each array element. Elements without a positive
    /// quantity or without symbol text are skipped, so zero and negative quantities produce
    /// nothing.
    /// </summary>
    private static IReadOnlyList<PositionSnapshot> ParsePositions(JsonElement root, ContractRequest request)
    {
        var snapshots = new List<PositionSnapshot>();
        foreach (var element in EnumerateArrayElements(root))
        {
            var quantity = ReadOptionalLong(element, new[] { Resources.Messages.DG(), Resources.Messages.Dg(), Resources.Messages.DH() });
            if (!quantity.HasValue || quantity.Value <= 0L) continue;
            var symbolText = ReadOptionalString(element, new[] { Resources.Messages.DU(), Resources.Messages.Du() });
            if (string.IsNullOrWhiteSpace(symbolText)) continue;

            var currency = ReadOptionalString(element, new[] { Resources.Messages.DD() });
            var holdings = new List<(string Ticker, long Quantity)>();
            // A direct ticker on the element yields a single holding with the element's quantity,
            // and in that case the leg array is not read.
            var ticker = ReadOptionalString(element, new[] { Resources.Messages.Dq(), Resources.Messages.DR(), Resources.Messages.Dr() });
            if (!string.IsNullOrWhiteSpace(ticker))
            {
                holdings.Add((ticker, quantity.Value));
            }
            else
            {
                foreach (var leg in GetArrayElements(element, new[] { Resources.Messages.Dt() }))
                {
                    var matcher = new IdentityMatcher();
                    matcher.Ticker = ReadOptionalString(leg, new[] { Resources.Messages.Dq() });
                    if (string.IsNullOrWhiteSpace(matcher.Ticker)) continue;
                    // A leg's own value is used when present. Otherwise it falls back to the
                    // parent quantity, but only when IsRecognizedSymbol accepts the ticker.
                    matcher.Conid = ReadOptionalLong(leg, new[] { Resources.Messages.DG() })
                        ?? (IsRecognizedSymbol(matcher.Ticker) ? quantity : null);
                    if (!matcher.Conid.HasValue || matcher.Conid.GetValueOrDefault() <= 0L) continue;
                    // A leg is dropped when MatchesIdentity reports that it matches a holding
                    // already collected.
                    if (holdings.Any(matcher.MatchesIdentity)) continue;
                    holdings.Add((matcher.Ticker, matcher.Conid.Value));
                }
            }

            foreach (var (holdingTicker, holdingQuantity) in holdings)
            {
                // Holdings whose ticker gives no asset class are skipped. The snapshot's price,
                // identifier and order-capability fields are set to zero, null or empty.
                if (!TryParseAssetClass(holdingTicker, out var assetClass)) continue;
                snapshots.Add(new PositionSnapshot(
                    holdingQuantity,
                    symbolText,
                    BuildNormalizedSymbolKey(symbolText, assetClass, currency),
                    holdingTicker,
                    assetClass,
                    currency,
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
                    null));
            }
        }

        return snapshots;
    }
}
