/*
 * Chooses the historical market-data loader for a venue connection, builds a string key that
 * identifies a venue connection, and checks the precision and volume fields of a broker symbol.
 * CreateDataLoader normalizes the options and the venue id, then tests venue categories in a fixed
 * order, and the first match decides the loader. BuildConnectionKey joins the provider,
 * environment, account identifier and a venue-specific credential fingerprint, so equal settings
 * give equal keys. ValidateSymbolVolumes calls ValidateSymbolPrecision before its own checks. Both
 * validators throw InvalidOperationException on a bad profile and otherwise return the symbol they
 * were given.
 */
#nullable enable

using System.Security.Cryptography;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Binance;
using WELVORO.CTrader;
using WELVORO.Data;
using WELVORO.Data.Loading;
using WELVORO.Licensing;
using WELVORO.Simulation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;


public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
		/// <summary>
		/// The optional adjustment mode is used only by the exact Alpaca branch. That branch
		/// returns for the plain Alpaca id, so that id never reaches the crypto or equity branches
		/// below.
		/// </summary>
		private IDataLoader CreateDataLoader(LiveVenueConnectionOptions options, string? historicalAdjustmentMode = null)
		{
			ArgumentNullException.ThrowIfNull(options);

			var normalized = options.Normalize();
			var providerId = TradingVenueIds.Normalize(normalized.ProviderId);

			if (TradingVenueIds.IsSimulation(providerId))
			{
				return new SimulationDataLoader(
					normalized.Simulation.ToMarketDataOptions(),
					LoggerFactory.CreateLogger<SimulationDataLoader>());
			}

			if (string.Equals(providerId, TradingVenueIds.Alpaca, StringComparison.OrdinalIgnoreCase))
			{
				var alpacaAdjustment = ResolveAlpacaHistoricalAdjustment(historicalAdjustmentMode);
				// Any resolved mode other than Raw streams closed bars from the real-time Alpaca
				// loader. Raw mode reads local files filtered by the tick-replay timestamp filter.
				if (alpacaAdjustment != HistoricalAdjustmentModes.Raw)
				{
					return CreateRealTimeAlpacaStockMarketDataLoader(normalized, alpacaAdjustment, closedBarsOnly: true);
				}

				return new FileDataLoader(
					TradingConfiguration.DataFolder,
					TradingConfiguration,
					LoggerFactory.CreateLogger<FileDataLoader>(),
					null,
					null,
					null,
					ApiKeyResolver.CreateTickReplayTimestampFilter(TradingConfiguration.DataFolder, TradingVenueIds.Alpaca));
			}

			if (TradingVenueIds.IsSpotCrypto(providerId))
			{
				// Binance resolves its historical market from the options. Interactive Brokers
				// crypto uses its own path. Any other spot-crypto venue falls back to the Alpaca
				// crypto path.
				return new CryptoDataLoader(
					TradingConfiguration.DataFolder,
					LoggerFactory.CreateLogger<CryptoDataLoader>(),
					providerId == TradingVenueIds.Binance
						? ResolveBinanceHistoricalMarket(normalized)
						: providerId == TradingVenueIds.InteractiveBrokersCrypto
							? CryptoDataPaths.InteractiveBrokersProvider
							: CryptoDataPaths.AlpacaProvider);
			}

			if (TradingVenueIds.IsAlpaca(providerId))
			{
				return new EquityDataLoader(
					TradingConfiguration.DataFolder,
					LoggerFactory.CreateLogger<EquityDataLoader>(),
					TradingVenueDataPaths.ResolveEquityMarketFolders(
						providerId,
						TradingConfiguration.DataFolder,
						normalized.MarketDataFeed ?? TradingConfiguration.Alpaca?.DefaultMarketDataFeed));
			}

			if (TradingVenueIds.IsFuturesVenue(providerId))
			{
				return WrapFuturesDataLoader(
					options,
					new FileDataLoader(
						TradingConfiguration.DataFolder,
						TradingConfiguration,
						LoggerFactory.CreateLogger<FileDataLoader>(),
						marketFolderOverride: null));
			}

			// Any venue not matched above reads files from a market folder named after its
			// resolved credential profile.
			var credentialProfileName = ResolveCredentialProfileName(normalized);

			return new FileDataLoader(
				TradingConfiguration.DataFolder,
				TradingConfiguration,
				LoggerFactory.CreateLogger<FileDataLoader>(),
				marketFolderOverride: credentialProfileName);
		}

		internal static string BuildConnectionKey(LiveVenueConnectionOptions options)
		{
			// Null options are replaced by default options, so a key is still produced.
			var normalized = (options ?? new LiveVenueConnectionOptions()).Normalize();

			if (normalized.ProviderId == TradingVenueIds.Binance)
			{
				// The Binance key has no demo or live segment; the credential-derived segment is
				// what separates connections.
				return "binance:" + normalized.GetAccountIdentifier() + ":" + LiveVenueCredentialIdentity.ResolveBinanceConnectionKey(normalized);
			}

			if (TradingVenueIds.IsSimulation(normalized.ProviderId))
			{
				// The simulation settings are serialized to UTF-8 JSON and hashed with SHA-256
				// into hex. Changing any serialized setting therefore yields a different key.
				var simulationHash = Convert.ToHexString(SHA256.HashData(WelvoroJsonSerializer.SerializeToUtf8Bytes(normalized.Simulation, null)));
				return $"{normalized.ProviderId}:{normalized.GetAccountIdentifier()}:{simulationHash}";
			}

			// Every key built below this point carries this environment segment, so demo and live
			// connections with the same account never share a key.
			var environment = normalized.IsDemo ? "demo" : "live";

			if (TradingVenueIds.IsRithmicFutures(normalized.ProviderId))
			{
				var rithmicFingerprint = LiveVenueCredentialIdentity.ResolveRithmicLoginFingerprint(normalized.WebSocketUrl, normalized.SystemName, normalized.Username);
				return $"{normalized.ProviderId}:{environment}:{normalized.GetAccountIdentifier()}:{rithmicFingerprint}";
			}

			if (TradingVenueIds.IsCqgFutures(normalized.ProviderId))
			{
				var cqgFingerprint = LiveVenueCredentialIdentity.ResolveCqgLoginFingerprint(normalized.WebSocketUrl, normalized.Username);
				return $"{normalized.ProviderId}:{environment}:{normalized.GetAccountIdentifier()}:{cqgFingerprint}";
			}

			if (TradingVenueIds.IsAlpaca(normalized.ProviderId))
			{
				var tradingKey = LiveVenueCredentialIdentity.ResolveAlpacaTradingConnectionKey(normalized);
				return $"{normalized.ProviderId}:{normalized.GetAccountIdentifier()}:{tradingKey}:{environment}:{normalized.MarketDataBaseUrl}:{normalized.MarketDataWebSocketUrl}:{normalized.MarketDataFeed}";
			}

			// A TWS socket connection is identified by host, port and client id instead of a
			// credential profile.
			if (TradingVenueIds.IsInteractiveBrokers(normalized.ProviderId)
				&& InteractiveBrokersConnectionTypes.IsTws(normalized.ConnectionType))
			{
				var socketKey = LiveVenueCredentialIdentity.ResolveInteractiveBrokersSocketKey(normalized.TwsHost, normalized.TwsPort, normalized.TwsClientId);
				return $"{normalized.ProviderId}:{environment}:{normalized.GetAccountIdentifier()}:{socketKey}";
			}

			var profileKey = LiveVenueCredentialIdentity.ResolveProfileKey(normalized);

			// Acknowledgement suffixes apply only to Interactive Brokers connections that are not
			// TWS, and null flags count as false. For example, with both flags true the key ends
			// in ":paper-stop-ack:no-market-data-ack", so a change in acknowledgement gives a
			// separate connection.
			var acknowledgements = string.Empty;
			if (TradingVenueIds.IsInteractiveBrokers(normalized.ProviderId))
			{
				acknowledgements =
					(normalized.ConfirmPaperStopOrderDisclosure.GetValueOrDefault() ? ":paper-stop-ack" : string.Empty)
					+ (normalized.ConfirmOrdersWithoutMarketData.GetValueOrDefault() ? ":no-market-data-ack" : string.Empty);
			}

			return $"{normalized.ProviderId}:{environment}:{normalized.GetAccountIdentifier()}:{profileKey}:{normalized.ClientId}:{normalized.BaseUrl}:{normalized.WebSocketUrl}:{normalized.MarketDataBaseUrl}:{normalized.MarketDataWebSocketUrl}:{normalized.MarketDataFeed}{acknowledgements}";
		}

        /// <summary>
        /// Rejects a missing symbol, a Digits value outside 0 to 18, and a PipPosition below 0 or
        /// above Digits. For example, Digits 5 with PipPosition 4 passes, while PipPosition 6 or
        /// Digits 19 throws. The context string prefixes each error message.
        /// </summary>
        private static ProtoOASymbol ValidateSymbolPrecision(ProtoOASymbol? symbol, Symbol requestedSymbol, string providerId, string context)
        {
            var normalizedProviderId = TradingVenueIds.Normalize(providerId);
            if (symbol == null)
            {
                throw new InvalidOperationException($"{context}: {normalizedProviderId} did not resolve the mapped symbol '{requestedSymbol}'.");
            }

            if (symbol.Digits < 0 || symbol.Digits > 18)
            {
                throw new InvalidOperationException($"{context}: {normalizedProviderId} returned an invalid digits value for '{requestedSymbol}': {symbol.Digits}.");
            }

            if (symbol.PipPosition < 0 || symbol.PipPosition > symbol.Digits)
            {
                throw new InvalidOperationException($"{context}: {normalizedProviderId} returned an inconsistent symbol precision profile for '{requestedSymbol}': Digits={symbol.Digits}, PipPosition={symbol.PipPosition}.");
            }

            return symbol;
        }

        private static ProtoOASymbol ValidateSymbolVolumes(
            ProtoOASymbol? symbol,
            Symbol requestedSymbol,
            string providerId)
        {
            var normalized = ValidateSymbolPrecision(
                symbol,
                requestedSymbol,
                providerId,
                "building the translation profile");

            // Lot size, minimum, step and maximum volume must all be positive, and the minimum may
            // not exceed the maximum. For example, MinVolume 1000 with MaxVolume 100 throws. The
            // step is not checked against the minimum or maximum.
            if (normalized.LotSize <= 0
                || normalized.MinVolume <= 0
                || normalized.StepVolume <= 0
                || normalized.MaxVolume <= 0
                || normalized.MinVolume > normalized.MaxVolume)
            {
                throw new InvalidOperationException(
                    $"Invalid volume profile: {TradingVenueIds.Normalize(providerId)} returned an inconsistent volume contract for '{requestedSymbol}': LotSize={normalized.LotSize}, MinVolume={normalized.MinVolume}, StepVolume={normalized.StepVolume}, MaxVolume={normalized.MaxVolume}.");
            }

            return normalized;
        }
	}
