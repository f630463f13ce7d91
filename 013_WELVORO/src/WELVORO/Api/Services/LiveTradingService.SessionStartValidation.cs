/*
 * Session-start checks and broker-state helpers for the live trading service. One helper reads a
 * venue connection as demo, live or unknown, and another picks the ledger and market-data venue
 * options for a start request. A third loads or creates a 32-byte key file under a per-path lock.
 * Start validation returns early for manual sessions, sessions with a RunOn value, and requests
 * with no ready execution account; otherwise it demands live confirmation where required.
 * Reconcile handling nets broker-reported volume per symbol and zeroes bound session symbols the
 * broker omitted.
 */
using System.Security.Cryptography;
using WELVORO.Core.LiveBroker;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns true for demo, false for live and null when the options cannot tell. Only the Open
    /// API provider and the exact Alpaca production host can yield false, so callers must treat
    /// null as undetermined, not as demo.
    /// </summary>
    private static bool? ResolveDemoFlag(
        LiveVenueConnectionOptions options)
    {
        if (CTraderVenueSupport.IsOpenApiProvider(options.ProviderId))
        {
            return options.IsDemo;
        }

        if (TradingVenueIds.IsAlpaca(options.ProviderId))
        {
            // An unparseable BaseUrl gives null rather than a guess, because host matching is
            // impossible.
            if (!Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var baseUri))
            {
                return null;
            }

            if (baseUri.Host.Equals(
                "paper-api.alpaca.markets",
                StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (baseUri.Host.Equals(
                "api.alpaca.markets",
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return null;
        }

        if (TradingVenueIds.IsInteractiveBrokers(options.ProviderId))
        {
            // Only an account code starting with "DU" (case-insensitive) is read as demo; any
            // other code, or a null one, stays undetermined instead of being marked live.
            if (options.AccountCode?.StartsWith(
                "DU",
                StringComparison.OrdinalIgnoreCase) ?? false)
            {
                return true;
            }

            return null;
        }

        if (options.ProviderId == TradingVenueIds.BinanceTestnet)
        {
            return true;
        }

        if (options.ProviderId == TradingVenueIds.AlpacaDemo)
        {
            if (!Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var uri))
            {
                return null;
            }

            // Here the host only needs to contain "paper-api", a looser test than the exact host
            // match in the Alpaca branch above.
            if (uri.Host.Contains(
                "paper-api",
                StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return null;
        }

        if (options.ProviderId == TradingVenueIds.CqgCqgDotCom)
        {
            if (CqgVenueCredentials.IsDemoServer(
                options.WebSocketUrl))
            {
                return true;
            }

            return null;
        }

        return null;
    }
    /// <summary>
    /// Returns the ledger options first and the market-data options second. Checks run in order:
    /// the default venue for a "ledger" request, then a single market-data-capable feed, then an
    /// error on several feeds, then the default venue again, and finally exactly one ledger
    /// request.
    /// </summary>
    private (
        LiveVenueConnectionOptions Ledger,
        LiveVenueConnectionOptions MarketData)
        ResolveVenueOptions(
            LiveSessionStartRequest request,
            string resolvedLedgerId,
            string requestedVenueId)
    {
        var defaultVenues = ResolveDefaultVenues(request);
        var normalizedLedgerId =
            TradingVenueIds.Normalize(resolvedLedgerId);

        // Default venue tuples carry ledger options in Item2 and market-data options in Item3, as
        // both default returns show.
        if (requestedVenueId == "ledger" &&
            defaultVenues.Item2.ProviderId == normalizedLedgerId)
        {
            return (defaultVenues.Item2, defaultVenues.Item3);
        }

        var marketDataRequests = request.DataFeeds
            .Where(IsMarketDataCapable)
            .ToArray();
        if (marketDataRequests.Length == 1)
        {
            var ledger = CreateVenueOptions(
                request,
                normalizedLedgerId,
                marketDataRequests[0].VenueOptions);

            // A feed with historical options gets separate market-data options under its own
            // provider; otherwise the ledger options serve market data too.
            var marketData = marketDataRequests[0].HistoricalVenueOptions is { } feedOptions
                ? CreateVenueOptions(
                    request,
                    feedOptions.ProviderId,
                    feedOptions)
                : ledger;

            return (ledger, marketData);
        }

        if (marketDataRequests.Length > 1)
        {
            throw new InvalidDataException(
                $"Ledger-backed venue '{normalizedLedgerId}' (requested '{requestedVenueId}'): multiple market-data feed requests are not supported.");
        }

        // With no market-data feed, the default venue is still used if the request named no venue,
        // named "ledger", or named the default's own venue id.
        if (defaultVenues.Item2.ProviderId == normalizedLedgerId &&
            (string.IsNullOrWhiteSpace(requestedVenueId) ||
             requestedVenueId == "ledger" ||
             requestedVenueId == ResolveVenueId(defaultVenues.Item2)))
        {
            return (defaultVenues.Item2, defaultVenues.Item3);
        }

        var ledgerRequests = LedgerRequests(request)
            .Where(IsLedgerCapable)
            .ToArray();
        if (ledgerRequests.Length != 1)
        {
            throw new InvalidDataException(
                $"Ledger-backed venue '{normalizedLedgerId}' (requested '{requestedVenueId}'): exactly one ledger request is required.");
        }

        // A lone ledger request supplies the same broker options for both roles.
        return (
            ledgerRequests[0].BrokerVenueOptions,
            ledgerRequests[0].BrokerVenueOptions);
    }
    private byte[] LoadOrCreateKey()
    {
        var configDir = Path.Combine(
            TradingConfiguration.DataFolder,
            "config");
        FileStreams.CreatePrivateDirectory(configDir);

        var path = Path.Combine(
            configDir,
            "windows-appdata-key.bin");

        // The lock object is keyed by full path, so two callers in this process cannot both reach
        // the create step for one file. Any other process is outside its reach, and CreateNew then
        // throws rather than overwriting.
        lock (ActiveAccountCache.GetOrAdd(
            Path.GetFullPath(path),
            _ => new object()))
        {
            if (!File.Exists(path))
            {
                using var stream = FileStreams.OpenPrivateFile(
                    path,
                    FileMode.CreateNew,
                    FileOptions.None,
                    bufferSize: 4096);

                var newKey = RandomNumberGenerator.GetBytes(32);
                stream.Write(newKey);
                // Flush(true) pushes the key through to disk before the file is reread below.
                stream.Flush(true);
            }

            FileStreams.NormalizePrivateFileAcl(path);
            var bytes = File.ReadAllBytes(path);
            // A file of any length other than 32 bytes throws; it is not regenerated, so a damaged
            // key needs manual handling.
            return bytes.Length == 32
                ? bytes
                : throw new InvalidDataException(
                    "Windows AppData protection key is invalid.");
        }
    }
    private void ValidateSessionStart(
        LiveSessionStartRequest request,
        string verifiedUserId)
    {
        ValidateSessionRequest(request);

        if (LiveSessionKinds.IsManual(request.SessionKind))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(request.RunOn))
        {
            return;
        }

        var accountRequests = LedgerRequests(request);
        // Account validation runs before the readiness filter, so it also covers requests that are
        // not yet ready.
        ValidateExecutionAccounts(request, accountRequests);

        var readyRequests = accountRequests
            .Where(IsExecutionRequestReady)
            .ToArray();
        // The live policy check and confirmations apply only when at least one execution request
        // is ready.
        if (readyRequests.Length == 0)
        {
            return;
        }

        ValidateLiveRequestPolicy(request);

        foreach (var accountRequest in readyRequests)
        {
            var accountKey = BuildAccountKey(
                accountRequest.BrokerVenueOptions);
            // One-click applies only if there is a verified user, an account key that
            // LiveAccountKey.IsLive accepts, and the user's one-click setting for that key.
            var oneClickEnabled =
                verifiedUserId != null &&
                accountKey != null &&
                LiveAccountKey.IsLive(accountKey) &&
                UserTradingConfirmation.IsLiveOneClickEnabled(
                    accountKey,
                    verifiedUserId);

            // A request whose id appears, by exact ordinal match, in the confirmed list skips the
            // check.
            if (request.ConfirmedLiveAccountIds.Contains(
                accountRequest.Id,
                StringComparer.Ordinal))
            {
                continue;
            }

            if (!RequiresLiveConfirmation(
                accountRequest.BrokerVenueOptions,
                accountKey,
                oneClickEnabled))
            {
                continue;
            }

            // The first unconfirmed account that needs confirmation stops the start; later
            // accounts are not checked.
            throw new InvalidOperationException(
                $"Live account '{accountRequest.Id}' on venue '{accountRequest.BrokerVenueOptions.ProviderId}' " +
                $"('{ResolveVenueId(accountRequest.BrokerVenueOptions)}') requires explicit live trading confirmation.");
        }
    }
    private void ApplyReconciledPositions(
        PositionKey positionKey,
        ProtoOAReconcileRes reconcile,
        DateTime reconciledAtUtc,
        string source)
    {
        // Reconcile data is applied only to Open API ledgers; other providers return without
        // changes.
        if (!IsOpenApiLedger(positionKey.ProviderId))
        {
            return;
        }

        // All positions reported for a symbol are summed into one net volume before it is applied.
        var reportedSymbolIds = new HashSet<long>();
        var reportedVolumes = new Dictionary<long, long>();
        foreach (var position in reconcile.Position)
        {
            var trade = position.TradeData;
            // Entries with no trade data or a non-positive symbol id are dropped and are not
            // counted as reported.
            if (trade == null ||
                trade.SymbolId <= 0)
            {
                continue;
            }

            reportedSymbolIds.Add(trade.SymbolId);
            // Sell volume is subtracted. For example, on one symbol a buy of 100000 and a sell of
            // 30000 net to 70000.
            reportedVolumes[trade.SymbolId] =
                reportedVolumes.GetValueOrDefault(trade.SymbolId) +
                (trade.TradeSide == ProtoOATradeSide.Sell
                    ? -trade.Volume
                    : trade.Volume);
        }

        foreach (var reported in reportedVolumes)
        {
            ApplyBrokerSymbolVolume(
                positionKey,
                reported.Key,
                reported.Value,
                reconciledAtUtc,
                source);
        }

        // Symbols of active sessions bound to this position key but absent from the report are set
        // to zero, so positions closed at the broker are cleared locally.
        var sessionSymbolIds = GetActiveSessions()
            .Where(session => IsBoundTo(session, positionKey))
            .Select(session => session.BrokerSymbolId)
            .Distinct();
        foreach (var symbolId in sessionSymbolIds)
        {
            if (reportedSymbolIds.Contains(symbolId))
            {
                continue;
            }

            ApplyBrokerSymbolVolume(
                positionKey,
                symbolId,
                0L,
                reconciledAtUtc,
                source);
        }
    }
}
