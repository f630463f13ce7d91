/*
 * Turns a broker execution event and its deal into effects on a live session. PublishFillEvents
 * stamps each trade event from a fill result with one shared fill identity and applies its
 * economics to the session. It then publishes those trade events, followed by the order event, on
 * the session's event bus. PrepareDealProjection checks that the session's venue snapshot belongs
 * to the same source as the fill identity, then hands the serialized event to the trade audit
 * store. BuildFillSnapshot validates a deal and condenses it into an exposure item, and
 * ReplaceSnapshots swaps a session's whole snapshot map under its lock.
 */
using WELVORO.Alpaca;
using WELVORO.Binance;
using WELVORO.Massive;
using WELVORO.CTrader;
using WELVORO.InteractiveBrokers;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Events;
using WELVORO.Core.LiveBroker;
using WELVORO.Optimization;
using WELVORO.Screener;
using WELVORO.Engine.Execution;
using Serilog;
using WELVORO.Api.Services.Instruments;
using Google.Protobuf;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading.Channels;
#pragma warning disable CS9113
namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor {
    private void PublishFillEvents(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent, ProtoOADeal deal, WELVORO.Engine.Execution.OrderManager.AuthoritativeBrokerFillResult fillResult)
    {
        long dealId = deal.DealId;
		WELVORO.Engine.Execution.OrderManager.AuthoritativeBrokerFillIdentity identity = this.ResolveFillIdentity(session, dealId);
		// Order and position ids of zero or less become null, and the label comes from the order's
		// trade data, falling back to the position's.
		FillContext context = new FillContext {
			Identity = new(identity.Source, identity.AccountIdentity, deal.OrderId > 0 ? deal.OrderId : null, deal.PositionId > 0 ? deal.PositionId : null, dealId.ToString(CultureInfo.InvariantCulture), executionEvent.Order?.TradeData?.Label ?? executionEvent.Position?.TradeData?.Label)
		};
        TradeEvent[] tradeEvents = fillResult.TradeEvents.Select(context.ApplyIdentity).ToArray();
		foreach (TradeEvent tradeEvent in tradeEvents) {
			// Economics are applied to every event before any is published and before the event
			// bus check below, so a missing bus throws after the session has already been updated.
			this.ApplyTradeEventEconomics(session, tradeEvent, null);
		}
		IEventBus eventBus = session.EventBus ?? throw new InvalidDataException($"{Localization.Messages.dSn()}{deal.DealId}{Localization.Messages.drY()}");
		foreach (TradeEvent tradeEvent in tradeEvents) {
		    eventBus.Publish(tradeEvent);
		}

		// The order event goes out only after all of its trade events.
		eventBus.Publish(fillResult.OrderEvent);
    }

    private BrokerDealProjectionPreparation PrepareDealProjection(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent, ProtoOADeal deal, long? kz, string la)
    {
		WELVORO.Engine.Execution.OrderManager.AuthoritativeBrokerFillIdentity identity = this.ResolveFillIdentity(session, deal.DealId);
		LiveVenueConnectionOptions venueOptions = session.BrokerVenueOptions ?? throw new InvalidDataException($"{Localization.Messages.dSP()}{deal.DealId}{Localization.Messages.dSp()}");
		// The comparison is ordinal, so a provider id that differs only in case is rejected.
		if (!string.Equals(venueOptions.ProviderId, identity.Source, StringComparison.Ordinal)) {
			throw new InvalidDataException($"Authoritative broker {identity.Source} deal {deal.DealId} attempted to reuse live venue snapshot {venueOptions.ProviderId}.");
		}
        return this.TradeAuditStore.PrepareBrokerDealProjection(identity.Source, venueOptions.IsDemo ? Localization.Messages.dD() : Localization.Messages.dd(), identity.AccountIdentity, deal.DealId, la, session.Id, kz, this.accountTag, executionEvent.ToByteArray());
    }

    private static ExposureItem BuildFillSnapshot(ProtoOADeal deal, string source)
    {
		// Ids, volume, price and timestamp must all be positive and the side must be Buy or Sell,
		// and an infinite price fails the finiteness check.
		if ((deal.DealId > 0L && deal.OrderId > 0) && (deal.FilledVolume > 0L && deal.ExecutionPrice > 0d) && deal.SymbolId > 0L && deal.TradeSide is ProtoOATradeSide.Buy or ProtoOATradeSide.Sell && double.IsFinite(deal.ExecutionPrice) && deal.ExecutionTimestamp > 0L) {
			// The hex SHA-256 of the serialized deal fingerprints its exact contents, and the
			// double price is cast to decimal.
			return new(deal.DealId, deal.OrderId, Convert.ToHexString(SHA256.HashData(deal.ToByteArray())), deal.FilledVolume, (decimal)deal.ExecutionPrice);
		}
		throw new InvalidDataException(source + Localization.Messages.dSS());
	}

    private static void ReplaceSnapshots(LiveSessionEntry session, IReadOnlyDictionary<long, ExposureItem> snapshots)
    {
		lock (session.FillSnapshotsLock)
		{
			// Clearing and refilling inside one lock means readers that take the same lock never
			// see a partly rebuilt map, and deals absent from the new map are dropped.
			session.FillSnapshots.Clear();
			foreach ((long dealId, ExposureItem snapshot) in snapshots) {
				session.FillSnapshots.Add(dealId, snapshot);
			}
		}
    }
}
