/*
 * Checks and normalizes what is needed to start a live session, then builds venue configurations
 * from it. ValidateStartRequest rejects inconsistent requests and returns the same request so
 * callers can use it inline. ResolveAdditionalSymbols maps extra symbols to venue lookup symbols
 * and rejects blanks, padded text and duplicates. NormalizeConnectionOptions,
 * BuildMassiveConfiguration and BuildAlpacaConfiguration lay per-connection values over the shared
 * TradingConfiguration defaults. FormatFixedSizing picks a sizing amount and currency tag, and
 * HasMismatchedVenues tests three venue ids against a set of venue families.
 */
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using App.Conversion;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns an empty array for null or empty input. Otherwise each entry is resolved through the
    /// data feed catalog for options.ProviderId, normalized, and returned in input order. The first
    /// invalid entry throws, so a partial list is never returned.
    /// </summary>
    internal static IReadOnlyList<string> ResolveAdditionalSymbols(IReadOnlyList<string>? additionalSymbols, string symbol, LiveVenueConnectionOptions options)
    {
        if (additionalSymbols is null || additionalSymbols.Count == 0)
            return Array.Empty<string>();

        // The primary symbol goes through the same resolve-then-normalize path as each entry, so
        // the duplicate check compares like with like.
        var primarySymbol = TradingVenueSymbolResolver.NormalizeLookupSymbol(
            symbol,
            options.ProviderId,
            TradingVenueSymbolResolver.ResolveForDataFeed(symbol, options.ProviderId).Ticker);
        // The set is seeded with the primary symbol and ignores case. An entry that normalizes to
        // "abc" when the primary is "ABC" counts as a duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { primarySymbol };
        var additional = new List<string>(additionalSymbols.Count);

        foreach (var entry in additionalSymbols)
        {
            // Blank entries are rejected rather than skipped.
            if (string.IsNullOrWhiteSpace(entry))
                throw new InvalidOperationException(Localization.Messages.dtA());

            // Padded input such as " ABC" is rejected instead of trimmed, because trimmed and
            // untrimmed text differ under ordinal comparison.
            if (!string.Equals(entry, entry.Trim(), StringComparison.Ordinal))
                throw new InvalidOperationException(Localization.Messages.dtA());

            ValidateAdditionalSymbol(entry);

            var catalogSymbol = TradingVenueSymbolResolver.ResolveForDataFeed(entry, options.ProviderId);
            var venueSymbol = TradingVenueSymbolResolver.NormalizeLookupSymbol(entry, options.ProviderId, catalogSymbol.Ticker);
            // Duplicates are found after normalization, so two spellings that map to the same
            // venue symbol collide. The message quotes the raw entry the caller sent.
            if (!seen.Add(venueSymbol))
                throw new InvalidOperationException(Localization.Messages.dta() + entry + Localization.Messages.dtB());

            additional.Add(venueSymbol);
        }

        return additional;
    }

    /// <summary>
    /// Runs every start-request check in order and throws InvalidOperationException at the first
    /// failure. The request is returned unchanged.
    /// </summary>
    private static LiveSessionStartRequest ValidateStartRequest(LiveSessionStartRequest request)
    {
        // The session shape is checked first, so shape errors are reported before field or sizing
        // errors.
        ValidateRequestedSessionShape(request);

        ValidateRequestField(request, Localization.Messages.BiT());
        ValidateRequestField(request, Localization.Messages.dd());
        ValidateRequestField(request, Localization.Messages.kK());

        // Called only for its checks here. The returned amount is not used.
        ValidateStartingCash(request.StartingCash);

        // A null weight passes. Zero and negative weights fail, and the invariant culture keeps
        // the decimal text in the message stable.
        if (request.Weight is { } weight && weight <= 0m)
            throw new InvalidOperationException(Localization.Messages.dtb() + weight.ToString(CultureInfo.InvariantCulture) + Localization.Messages.Bc());

        // A weight and additional symbols are allowed only for the session kind returned by
        // Messages.Cs(). The ordinal comparison makes this check case-sensitive.
        if (request.Weight.HasValue &&
            !string.Equals(request.SessionKind, Localization.Messages.Cs(), StringComparison.Ordinal))
            throw new InvalidOperationException(Localization.Messages.dtC());

        if (request.AdditionalSymbols.Count > 0 &&
            !string.Equals(request.SessionKind, Localization.Messages.Cs(), StringComparison.Ordinal))
            throw new InvalidOperationException(Localization.Messages.dtc());

        // The fixed-risk amount and currency are checked only for that same session kind. For
        // other kinds, only the round-down rule below applies.
        if (request.EnableFixedRiskSizing &&
            string.Equals(request.SessionKind, Localization.Messages.Cs(), StringComparison.Ordinal))
        {
            if (request.FixedRiskAmount <= 0m)
                throw new InvalidOperationException(Localization.Messages.dtD());

            ValidateLiveSizingCurrency(request.FixedRiskCurrency);
        }

        // Round-down needs that session kind and a broker that is either an Open API provider
        // after normalization or equal to Messages.Cp(), compared case-insensitively on the raw
        // BrokerId. It also cannot be combined with fixed-margin sizing.
        if (request.EnableFixedRiskSizing && request.FixedRiskRoundDown)
        {
            if (!string.Equals(request.SessionKind, Localization.Messages.Cs(), StringComparison.Ordinal) ||
                (!CTraderVenueSupport.IsOpenApiProvider(TradingVenueIds.Normalize(request.BrokerId)) &&
                 !string.Equals(request.BrokerId, Localization.Messages.Cp(), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(Localization.Messages.dtd());

            if (request.EnableFixedMarginSizing)
                throw new InvalidOperationException(Localization.Messages.dtE());
        }

        if (request.EnableFixedMarginSizing)
        {
            if (!string.Equals(request.SessionKind, Localization.Messages.Cs(), StringComparison.Ordinal) ||
                !CTraderVenueSupport.IsOpenApiProvider(TradingVenueIds.Normalize(request.BrokerId)))
                throw new InvalidOperationException(Localization.Messages.dTR());

            // The pattern "is not > 0m" rejects a null amount as well as zero or negative ones.
            if (request.FixedMarginAmount is not > 0m)
                throw new InvalidOperationException(Localization.Messages.dTS());
        }

        return request;
    }

    /// <summary>
    /// Returns a positive rawValue as is, tagged with Messages.BiT(). With rawValue 0 and a
    /// currency other than Messages.mB(), it returns the validated fallbackAmount tagged with
    /// Messages.ZI(). With that currency it throws and names both currencies. A null rawValue falls
    /// back only when roundDown is set and the currency equals Messages.fd(). Otherwise it throws
    /// and names the broker.
    /// </summary>
    internal static (decimal Amount, string Currency) FormatFixedSizing(
        string brokerId,
        string currency,
        decimal? rawValue,
        decimal fallbackAmount,
        string brokerCurrency,
        string filterCurrency,
        bool roundDown = false)
    {
        if (rawValue is { } value)
        {
            if (value > 0m)
                return (value, Localization.Messages.BiT());

            if (!string.Equals(currency, Localization.Messages.mB(), StringComparison.Ordinal))
                return (ValidateStartingCash(fallbackAmount), Localization.Messages.ZI());

            // The value is formatted with the invariant culture, so the message text does not
            // depend on the host locale.
            var formattedValue = value.ToString(Localization.Messages.bJE(), CultureInfo.InvariantCulture);
            throw new InvalidDataException(
                Localization.Messages.dtk() + formattedValue + Localization.Messages.BI() +
                brokerCurrency + Localization.Messages.BKs() + filterCurrency + Localization.Messages.dtL());
        }

        if (roundDown && currency == Localization.Messages.fd())
            return (ValidateStartingCash(fallbackAmount), Localization.Messages.ZI());

        throw new InvalidDataException(Localization.Messages.Dul() + brokerId + Localization.Messages.dtK());
    }

    /// <summary>
    /// Null passes through. Otherwise every listed property of the normalized options is copied
    /// into a new instance, and Simulation goes through CloneSimulation. Any property not listed
    /// here keeps its default in the result.
    /// </summary>
    private static LiveVenueConnectionOptions? NormalizeConnectionOptions(LiveVenueConnectionOptions? connection)
    {
        if (connection is null)
            return null;

        var normalized = connection.Normalize();
        return new LiveVenueConnectionOptions
        {
            ProfileId = normalized.ProfileId,
            ProviderId = normalized.ProviderId,
            AccountId = normalized.AccountId,
            CredentialCacheAccountId = normalized.CredentialCacheAccountId,
            AccountCode = normalized.AccountCode,
            IsDemo = normalized.IsDemo,
            ClientId = normalized.ClientId,
            ClientSecret = normalized.ClientSecret,
            ApiKey = normalized.ApiKey,
            ApiSecret = normalized.ApiSecret,
            AccessToken = normalized.AccessToken,
            RefreshToken = normalized.RefreshToken,
            ConnectionType = normalized.ConnectionType,
            TwsHost = normalized.TwsHost,
            TwsPort = normalized.TwsPort,
            TwsClientId = normalized.TwsClientId,
            TwsConnectTimeoutSeconds = normalized.TwsConnectTimeoutSeconds,
            ConfirmPaperStopOrderDisclosure = normalized.ConfirmPaperStopOrderDisclosure,
            ConfirmOrdersWithoutMarketData = normalized.ConfirmOrdersWithoutMarketData,
            ResizeProtectionAfterOutsideTrade = normalized.ResizeProtectionAfterOutsideTrade,
            BaseUrl = normalized.BaseUrl,
            WebSocketUrl = normalized.WebSocketUrl,
            MarketDataBaseUrl = normalized.MarketDataBaseUrl,
            MarketDataWebSocketUrl = normalized.MarketDataWebSocketUrl,
            MarketDataFeed = normalized.MarketDataFeed,
            SessionCookie = normalized.SessionCookie,
            CsrfToken = normalized.CsrfToken,
            Username = normalized.Username,
            Password = normalized.Password,
            SystemName = normalized.SystemName,
            AllowInsecureTls = normalized.AllowInsecureTls,
            EnableExtendedHours = normalized.EnableExtendedHours,
            Simulation = CloneSimulation(normalized.Simulation)
        };
    }

    private MassiveApiConfiguration BuildMassiveConfiguration(LiveVenueConnectionOptions connection)
    {
        // A connection API key takes precedence over the configured one. When the connection
        // supplies its own key, SavedRestApiKeyFilePath is left null so no saved key file is
        // offered. BaseUrl and WebSocketUrl fall back the same way, and every other setting comes
        // from TradingConfiguration.Massive.
        var licenseApiKey = connection.ApiKey ?? TradingConfiguration.Massive.ApiKey;
        return new MassiveApiConfiguration
        {
            BaseUrl = connection.BaseUrl ?? TradingConfiguration.Massive.BaseUrl,
            WebSocketUrl = connection.WebSocketUrl ?? TradingConfiguration.Massive.WebSocketUrl,
            DelayedWebSocketUrl = TradingConfiguration.Massive.DelayedWebSocketUrl,
            FlatFilesBaseUrl = TradingConfiguration.Massive.FlatFilesBaseUrl,
            ApiKey = licenseApiKey,
            ApiKeyFilePath = TradingConfiguration.Massive.ApiKeyFilePath,
            SavedRestApiKeyFilePath = connection.ApiKey is null
                ? TradingConfiguration.Massive.SavedRestApiKeyFilePath
                : null,
            LegacyFlatFilesBundlePath = TradingConfiguration.Massive.LegacyFlatFilesBundlePath,
            FlatFilesAccessKeyId = TradingConfiguration.Massive.FlatFilesAccessKeyId,
            FlatFilesSecretAccessKey = TradingConfiguration.Massive.FlatFilesSecretAccessKey,
            FlatFilesAccessKeyIdFilePath = TradingConfiguration.Massive.FlatFilesAccessKeyIdFilePath,
            FlatFilesSecretAccessKeyFilePath = TradingConfiguration.Massive.FlatFilesSecretAccessKeyFilePath,
            FlatFilesBucketName = TradingConfiguration.Massive.FlatFilesBucketName,
            FlatFilesRegion = TradingConfiguration.Massive.FlatFilesRegion,
            DefaultAssetFamily = TradingConfiguration.Massive.DefaultAssetFamily,
            DefaultAdjustmentMode = TradingConfiguration.Massive.DefaultAdjustmentMode,
            HasWebSocketEntitlement = TradingConfiguration.Massive.HasWebSocketEntitlement,
            UseDelayedWebSocket = TradingConfiguration.Massive.UseDelayedWebSocket,
            DelayedDataLagMinutes = TradingConfiguration.Massive.DelayedDataLagMinutes,
            LiveTransport = TradingConfiguration.Massive.LiveTransport,
            LiveAggregatePollingIntervalSeconds = TradingConfiguration.Massive.LiveAggregatePollingIntervalSeconds,
            HasFlatFilesEntitlement = TradingConfiguration.Massive.HasFlatFilesEntitlement,
            EnableFlatFiles = TradingConfiguration.Massive.EnableFlatFiles,
            PreferFlatFiles = TradingConfiguration.Massive.PreferFlatFiles,
            RestRequestsPerMinute = TradingConfiguration.Massive.RestRequestsPerMinute,
            MaxRetryAttempts = TradingConfiguration.Massive.MaxRetryAttempts
        };
    }

    private AlpacaApiConfiguration BuildAlpacaConfiguration(LiveVenueConnectionOptions connection)
    {
        // Falls back to a default AlpacaApiConfiguration when none is configured, then specializes
        // it for the connection's provider through ForVenue.
        var configured = (TradingConfiguration.Alpaca ?? new AlpacaApiConfiguration()).ForVenue(connection.ProviderId);
        var baseUrl = configured.ResolveTradingBaseUrl(connection.IsDemo, connection.BaseUrl);
        var tradingWebSocket = configured.ResolveTradingWebSocketUrl(connection.IsDemo, connection.WebSocketUrl);
        var marketDataFeed = configured.ResolveMarketDataFeed(connection.IsDemo, connection.MarketDataFeed);
        var marketDataBaseUrl = configured.ResolveMarketDataBaseUrl(connection.MarketDataBaseUrl);
        // The market data feed is resolved first because the market data WebSocket URL depends on
        // it.
        var marketDataWebSocket = configured.ResolveMarketDataWebSocketUrl(
            connection.IsDemo,
            marketDataFeed,
            connection.MarketDataWebSocketUrl);
        // All four resolved endpoints are passed to the credential lookup. If it yields no pair,
        // ApiKey and ApiSecret stay null.
        var credential = BrokerConnectionFactory.ResolveCredentialPair(
            configured,
            BrokerCredentialService,
            connection.IsDemo,
            baseUrl,
            connection.ApiKey,
            connection.ApiSecret,
            connection.ProfileId,
            [baseUrl, tradingWebSocket, marketDataBaseUrl, marketDataWebSocket]);

        // The live and paper URLs get the same values, because the resolvers above already chose
        // between them using IsDemo.
        return new AlpacaApiConfiguration
        {
            UseCrypto = configured.UseCrypto,
            CryptoMarketDataWebSocketUrl = configured.CryptoMarketDataWebSocketUrl,
            ApiKey = credential?.ApiKey,
            ApiSecret = credential?.ApiSecret,
            LiveTradingBaseUrl = baseUrl,
            PaperTradingBaseUrl = baseUrl,
            LiveTradingWebSocketUrl = tradingWebSocket,
            PaperTradingWebSocketUrl = tradingWebSocket,
            MarketDataBaseUrl = marketDataBaseUrl,
            LiveMarketDataWebSocketUrl = marketDataWebSocket,
            PaperMarketDataWebSocketUrl = marketDataWebSocket,
            DefaultMarketDataFeed = marketDataFeed,
            EnableExtendedHours = connection.EnableExtendedHours
        };
    }

    /// <summary>
    /// Returns true only when none of the broker, data feed or execution venue ids is Interactive
    /// Brokers, Alpaca, Messages.qo() or Messages.lP(). A match on any one id returns false.
    /// </summary>
    private static bool HasMismatchedVenues(LiveSessionStartRequest request)
    {
        var brokerId = TradingVenueIds.Normalize(request.BrokerId);
        var dataFeedId = TradingVenueIds.Normalize(request.DataFeedId);
        // The execution venue is resolved with null as the second argument, before the checks
        // below use it.
        var executionVenueId = ResolveExecutionVenueId(request, null);

        return !TradingVenueIds.IsInteractiveBrokers(brokerId)
            && !TradingVenueIds.IsInteractiveBrokers(dataFeedId)
            && !TradingVenueIds.IsInteractiveBrokers(executionVenueId)
            && !TradingVenueIds.IsAlpaca(brokerId)
            && !TradingVenueIds.IsAlpaca(dataFeedId)
            && !TradingVenueIds.IsAlpaca(executionVenueId)
            && !string.Equals(brokerId, Localization.Messages.qo(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(dataFeedId, Localization.Messages.qo(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(executionVenueId, Localization.Messages.qo(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(brokerId, Localization.Messages.lP(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(dataFeedId, Localization.Messages.lP(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(executionVenueId, Localization.Messages.lP(), StringComparison.OrdinalIgnoreCase);
    }
}
