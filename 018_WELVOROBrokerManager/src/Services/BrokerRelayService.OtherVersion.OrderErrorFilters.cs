/*
 * Decides whether an order error event can be tied to any order or position, copies a lease's
 * symbol subscriptions while holding the session lock, and builds a colon-separated stream
 * identity string from a connect request. The identity is built separately for each venue. Some
 * branches first resolve configuration or login details through optional resolvers and then
 * fingerprint them. Any other venue falls back to a string made of the credential scope, the
 * profile key and the endpoint fields, so two requests share an identity only when all of those
 * parts match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Returns true only when the code is not ignored, both ids are zero or negative, and the
    /// description has no digit after its last marker. For example, OrderId 0, PositionId 0 and a
    /// description without the marker give true.
    /// </summary>
    private static bool IsUnattributedOrderError(ProtoOAOrderErrorEvent errorEvent)
    {
        if (IsIgnoredErrorCode(errorEvent.ErrorCode))
        {
            return false;
        }

        return errorEvent.OrderId <= 0L
            && errorEvent.PositionId <= 0L
            && !EndsWithNumericValue(errorEvent.Description);
    }

    /// <summary>
    /// Matches either one exact code or, for non-blank codes, any code that has both the given
    /// prefix and the given suffix; all comparisons ignore case.
    /// </summary>
    private static bool IsIgnoredErrorCode(string errorCode)
    {
        if (string.Equals(errorCode, hd.jz.Bc(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(errorCode) && errorCode.StartsWith(hd.jz.BD(), StringComparison.OrdinalIgnoreCase) && errorCode.EndsWith(hd.jz.Bd(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool EndsWithNumericValue(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return false;
        }

        // The last occurrence is used, so an earlier marker in the text does not decide the
        // result.
        var markerIndex = description.LastIndexOf(hd.jz.BE(), StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return false;
        }

        // Only the first character after trimming is checked, so a suffix of " 12abc" counts as
        // numeric while " x12" does not.
        var suffix = description[(markerIndex + hd.jz.BE().Length)..].Trim();
        return suffix.Length > 0 && char.IsDigit(suffix[0]);
    }

    /// <summary>
    /// Returns a new set filled while the session lock is held, so the caller can iterate it after
    /// the lock is released; an unknown lease gives an empty set.
    /// </summary>
    private static HashSet<long> CopyLeaseSymbolSubscriptions(hu session, string leaseId)
    {
        lock (session.SyncRoot)
        {
            return session.SymbolSubscriptionsByLease.TryGetValue(leaseId, out var subscriptions)
                ? [.. subscriptions]
                : [];
        }
    }

    /// <summary>
    /// Passes no resolvers, so the identity uses the request's own login fields and a Binance
    /// configuration built straight from the request.
    /// </summary>
    internal static string ComputeStreamIdentity(LiveBrokerConnectRequest request)
    {
        return ComputeStreamIdentity(request, null, null, null);
    }

    /// <summary>
    /// Computes the stream identity for a connect request, so that a changed venue,
    /// environment, login or configuration replaces the provider instance instead of reusing it.
    /// </summary>
    internal static string ComputeStreamIdentity(
        LiveBrokerConnectRequest request,
        IRelayRithmicLoginResolver? rithmicLoginResolver,
        IRelayBinanceConfigurationResolver? binanceConfigurationResolver = null,
        IRelayCqgLoginResolver? cqgLoginResolver = null)
    {
        var venueId = TradingVenueIds.Normalize(request.ProviderId);
        var environment = request.IsDemo ? hd.jz.BF() : hd.jz.Be();

        if (string.Equals(venueId, hd.jz.Bf(), StringComparison.Ordinal))
        {
            // An explicit Binance resolver wins; otherwise the Rithmic resolver is used only if it
            // also implements the Binance interface, and with neither the configuration comes from
            // the request.
            var resolver = binanceConfigurationResolver ?? rithmicLoginResolver as IRelayBinanceConfigurationResolver;
            var configuration = resolver?.ResolveBinanceConfiguration(request)
                ?? BinanceVenueConfiguration.FromConnectRequest(request, null);
            var accountCurrency = configuration.AccountCurrency.Trim().ToUpperInvariant();
            var connectionKey = LiveVenueCredentialIdentity.ResolveBinanceConnectionKey(configuration);
            // Takes the environment from the resolved configuration rather than from
            // request.IsDemo, so a resolver can change it.
            var binanceEnvironment = configuration.IsDemo ? hd.jz.BF() : hd.jz.Be();

            return $"{venueId}:{binanceEnvironment}:{accountCurrency}:{connectionKey}";
        }

        if (string.Equals(venueId, hd.jz.Bg(), StringComparison.Ordinal))
        {
            var (webSocketUrl, systemName, username) = rithmicLoginResolver is null
                ? (request.WebSocketUrl, request.SystemName, request.Username)
                : rithmicLoginResolver.ResolveRithmicLogin(request);
            // A blank account code becomes a fixed default; other codes are trimmed and
            // upper-cased, so " abc " and "ABC" give the same identity.
            var accountCode = string.IsNullOrWhiteSpace(request.AccountCode)
                ? hd.jz.BH()
                : request.AccountCode.Trim().ToUpperInvariant();

            return $"{venueId}:{environment}:{accountCode}:{LiveVenueCredentialIdentity.ResolveRithmicLoginFingerprint(webSocketUrl, systemName, username)}";
        }

        if (string.Equals(venueId, hd.jz.Bh(), StringComparison.Ordinal))
        {
            // Uses the same resolver fallback as the Binance branch: an explicit CQG resolver,
            // else the Rithmic resolver if it implements the CQG interface.
            var resolver = cqgLoginResolver ?? rithmicLoginResolver as IRelayCqgLoginResolver;
            var (webSocketUrl, username) = resolver?.ResolveCqgLogin(request)
                ?? (request.WebSocketUrl, request.Username);
            var accountCode = string.IsNullOrWhiteSpace(request.AccountCode)
                ? hd.jz.BH()
                : request.AccountCode.Trim().ToUpperInvariant();

            return $"{venueId}:{environment}:{accountCode}:{LiveVenueCredentialIdentity.ResolveCqgLoginFingerprint(webSocketUrl, username)}";
        }

        var credentialScope = b(request);

        if (string.Equals(venueId, hd.jz.BI(), StringComparison.OrdinalIgnoreCase))
        {
            // The options are normalized, serialized to JSON and hashed with SHA-256 into a hex
            // string, so any option change alters the identity; missing options throw
            // InvalidDataException.
            var options = request.Simulation?.Normalize();
            if (options is null)
            {
                throw new InvalidDataException(hd.jz.Bi());
            }

            var optionsJson = LiveBrokerJson.Serialize(options);
            var optionsHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(optionsJson)));
            return $"{venueId}:{environment}:{credentialScope}:{optionsHash}";
        }

        if (TradingVenueIds.IsAlpaca(venueId))
        {
            var connectionKey = LiveVenueCredentialIdentity.ResolveAlpacaConnectionKey(request);
            return $"{venueId}:{environment}:{credentialScope}:{connectionKey}";
        }

        if (TradingVenueIds.IsInteractiveBrokers(venueId) && InteractiveBrokersConnectionTypes.IsTws(request.ConnectionType))
        {
            // TWS connections are keyed by host, port and client id instead of the profile and
            // endpoint fields used below.
            var socketKey = LiveVenueCredentialIdentity.ResolveInteractiveBrokersSocketKey(request.TwsHost, request.TwsPort, request.TwsClientId);
            return $"{venueId}:{environment}:{credentialScope}{hd.jz.BJ()}{socketKey}";
        }

        var profileKey = LiveVenueCredentialIdentity.ResolveProfileKey(request);
        var isInteractiveBrokers = TradingVenueIds.IsInteractiveBrokers(venueId);
        // Each flag is added only for Interactive Brokers when the confirmation is explicitly
        // true; null or false adds an empty string.
        var paperStopFlag = isInteractiveBrokers && request.ConfirmPaperStopOrderDisclosure == true
            ? hd.jz.Bj()
            : string.Empty;
        var noMarketDataFlag = isInteractiveBrokers && request.ConfirmOrdersWithoutMarketData == true
            ? hd.jz.BK()
            : string.Empty;
        var confirmationFlags = paperStopFlag + noMarketDataFlag;

        // The confirmation flags are appended directly after the market data feed, with no
        // separator between them.
        return $"{venueId}:{environment}:{credentialScope}:{profileKey}:{request.ClientId}:{request.BaseUrl}:{request.WebSocketUrl}:{request.MarketDataBaseUrl}:{request.MarketDataWebSocketUrl}:{request.MarketDataFeed}{confirmationFlags}";
    }
}
