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
    private void PublishFillEvents(LiveSessionEntry kw, ProtoOAExecutionEvent kx, ProtoOADeal ky, WELVORO.Engine.Execution.OrderManager.AuthoritativeBrokerFillResult kz)
    {
        long i = ky.DealId;
		WELVORO.Engine.Execution.OrderManager.AuthoritativeBrokerFillIdentity lb = this.ResolveFillIdentity(kw, i);
		// Zero or negative order and position ids become null. The deal id is rendered with the
		// invariant culture, and the label comes from the order's trade data, falling back to the
		// position's.
		FillContext la = new FillContext {
			Identity = new(lb.Source, lb.AccountIdentity, ky.OrderId > 0 ? ky.OrderId : null, ky.PositionId > 0 ? ky.PositionId : null, i.ToString(CultureInfo.InvariantCulture), kx.Order?.TradeData?.Label ?? kx.Position?.TradeData?.Label)
		};
        // Economics are applied to every trade event before any is published, so subscribers never
        // see an event without them.
        TradeEvent[] lc = kz.TradeEvents.Select(la.ApplyIdentity).ToArray();
		foreach (TradeEvent li in lc) {
			this.ApplyTradeEventEconomics(kw, li, null);
		}
		IEventBus ld = kw.EventBus ?? throw new InvalidDataException($"{Localization.Messages.dSn()}{ky.DealId}{Localization.Messages.drY()}");
		foreach (TradeEvent lk in lc) {
		    ld.Publish(lk);
		}

		// The order event always goes out after all trade events for the same deal.
		ld.Publish(kz.OrderEvent);
    }

    private BrokerDealProjectionPreparation PrepareDealProjection(LiveSessionEntry kw, ProtoOAExecutionEvent kx, ProtoOADeal ky, long? kz, string la)
    {
		WELVORO.Engine.Execution.OrderManager.AuthoritativeBrokerFillIdentity lb = this.ResolveFillIdentity(kw, ky.DealId);
		LiveVenueConnectionOptions lg = kw.BrokerVenueOptions ?? throw new InvalidDataException($"{Localization.Messages.dSP()}{ky.DealId}{Localization.Messages.dSp()}");
		// Ordinal match only: a deal whose resolved fill source differs from the session's venue
		// provider, even by case, throws rather than being recorded against that venue.
		if (!string.Equals(lg.ProviderId, lb.Source, StringComparison.Ordinal)) {
			throw new InvalidDataException($"Authoritative broker {lb.Source} deal {ky.DealId} attempted to reuse live venue snapshot {lg.ProviderId}.");
		}
        return this.TradeAuditStore.PrepareBrokerDealProjection(lb.Source, lg.IsDemo ? Localization.Messages.dD() : Localization.Messages.dd(), lb.AccountIdentity, ky.DealId, la, kw.Id, kz, this.accountTag, kx.ToByteArray());
    }

    private static ExposureItem BuildFillSnapshot(ProtoOADeal kw, string kx)
    {
		// Every field must be set and positive, with side Buy or Sell, or the deal is rejected.
		// The "> 0" test already excludes NaN but lets +Infinity through, so IsFinite is needed,
		// and the later decimal cast would throw on infinity. The timestamp is checked but not
		// stored.
		if ((kw.DealId > 0L && kw.OrderId > 0) && (kw.FilledVolume > 0L && kw.ExecutionPrice > 0d) && kw.SymbolId > 0L && kw.TradeSide is ProtoOATradeSide.Buy or ProtoOATradeSide.Sell && double.IsFinite(kw.ExecutionPrice) && kw.ExecutionTimestamp > 0L) {
			// The hash covers the whole serialized deal, so any field change gives a different
			// 64-character uppercase hex value.
			return new(kw.DealId, kw.OrderId, Convert.ToHexString(SHA256.HashData(kw.ToByteArray())), kw.FilledVolume, (decimal)kw.ExecutionPrice);
		}
		throw new InvalidDataException(kx + Localization.Messages.dSS());
	}

    private static void ReplaceSnapshots(LiveSessionEntry kw, IReadOnlyDictionary<long, ExposureItem> kx)
    {
		// Clearing and refilling under the lock means readers never see a half-replaced set. An
		// empty input leaves no snapshots.
		lock (kw.FillSnapshotsLock)
		{
			kw.FillSnapshots.Clear();
			foreach ((long lb, ExposureItem lc) in kx) {
				kw.FillSnapshots.Add(lb, lc);
			}
		}
    }
}
