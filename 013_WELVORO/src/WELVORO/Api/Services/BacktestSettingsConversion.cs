using WELVORO.Api.Models;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.MarketDepth;
using WELVORO.Engine;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Execution;

namespace Analytics.Series
{
    /// <summary>The engine forms of an instrument request's commission schedule and corporate-action policy.</summary>
    internal sealed partial class BacktestSession
    {
        /// <summary>A copy of the request's schedule with its own component and tier lists.</summary>
        internal static BacktestCommissionScheduleRequest? CopyCommissionSchedule(BacktestCommissionScheduleRequest? schedule) =>
            schedule is null
                ? null
                : schedule with
                {
                    Components = schedule.Components
                        .Select(component => component with { Tiers = component.Tiers?.ToList() })
                        .ToList()
                };

        /// <summary>The engine schedule; an instrument without one pays no commission.</summary>
        internal static CommissionSchedule BuildCommissionSchedule(BacktestInstrumentRequest request)
        {
            var schedule = request.CommissionSchedule;
            if (schedule is null)
                return CommissionSchedule.None;
            return new CommissionSchedule
            {
                Currency = schedule.Currency,
                Version = schedule.Version,
                EffectiveFromUtc = schedule.EffectiveFromUtc,
                EffectiveToUtc = schedule.EffectiveToUtc,
                AccumulationPeriod = Enum.Parse<CommissionAccumulationPeriod>(schedule.AccumulationPeriod, true),
                AccumulationTimeZoneId = schedule.AccumulationTimeZoneId,
                AccumulationGroupId = schedule.AccumulationGroupId,
                AccumulationScope = Enum.Parse<CommissionAccumulationScope>(schedule.AccumulationScope, true),
                SettlementMode = Enum.Parse<CommissionSettlementMode>(schedule.SettlementMode, true),
                SettlementRounding = Enum.Parse<CommissionRounding>(schedule.SettlementRounding, true),
                SettlementRoundingIncrement = schedule.SettlementRoundingIncrement,
                OrderAssessmentLifecycle = Enum.Parse<CommissionOrderAssessmentLifecycle>(schedule.OrderAssessmentLifecycle, true),
                Components = schedule.Components.Select(component => new CommissionComponent
                {
                    AssessmentScope = Enum.Parse<CommissionAssessmentScope>(component.AssessmentScope, true),
                    Basis = Enum.Parse<CommissionBasis>(component.Basis, true),
                    Side = Enum.Parse<CommissionSide>(component.Side, true),
                    Rate = component.Rate,
                    Minimum = component.Minimum,
                    Maximum = component.Maximum,
                    MaximumPercentNotional = component.MaximumPercentNotional,
                    Rounding = Enum.Parse<CommissionRounding>(component.Rounding, true),
                    RoundingIncrement = component.RoundingIncrement,
                    // A tier's rate is given per million of notional.
                    Tiers = (component.Tiers ?? []).Select(tier => new CommissionTier(tier.Notional, tier.PerMillion / 1_000_000m)).ToList()
                }).ToList()
            };
        }

        /// <summary>The engine policy of the request's corporate-action settings (the defaults when it names none).</summary>
        internal static CorporateActionPolicy ResolveCorporateActionPolicy(BacktestInstrumentRequest request)
        {
            var policy = request.CorporateActionPolicy ?? new BacktestCorporateActionPolicyRequest();
            return new CorporateActionPolicy
            {
                Version = policy.Version,
                FractionalSharePolicy = Enum.Parse<CorporateActionFractionalSharePolicy>(policy.FractionalSharePolicy, true),
                WithholdingPolicy = Enum.Parse<CorporateActionWithholdingPolicy>(policy.WithholdingPolicy, true),
                ShortDividendPolicy = Enum.Parse<CorporateActionShortDividendPolicy>(policy.ShortDividendPolicy, true),
                OpenOrderPolicy = Enum.Parse<CorporateActionOpenOrderPolicy>(policy.OpenOrderPolicy, true),
                OpenOrderBrokerId = policy.OpenOrderBrokerId,
                OpenOrderBrokerAccountId = policy.OpenOrderBrokerAccountId
            };
        }
    }
}

namespace Backtesting
{
    internal sealed partial class BacktestInstrumentResolver
    {
        /// <summary>
        /// The planned depth source of an instrument that replays market depth, by its instrument
        /// id; none when it does not replay depth or no source was planned for it.
        /// </summary>
        internal static MarketDepthReplayConfig? ResolveMarketDepthReplay(
            BacktestInstrumentRequest request,
            IReadOnlyDictionary<string, IPlannedMarketDepthReplaySource> sources)
        {
            if (!request.ReplayMarketDepth || !sources.TryGetValue(request.Id, out var source))
                return null;
            return new MarketDepthReplayConfig { Source = source, Levels = request.MarketDepthLevels ?? 10 };
        }
    }

    /// <summary>The futures contract an instrument request names, and its rolls.</summary>
    internal static class FuturesReferenceResolver
    {
        /// <summary>
        /// The contract of a futures instrument (one with a root symbol): the provider symbol on
        /// its feed, priced at its multiplier and tick; none for other instruments.
        /// </summary>
        internal static FuturesContractSpec? ResolveContract(BacktestInstrumentRequest request, Symbol providerSymbol, DateTime endDate)
        {
            if (string.IsNullOrWhiteSpace(request.FutureRootSymbol))
                return null;
            var tick = request.MinimumPriceVariation > 0m ? request.MinimumPriceVariation : request.PipSize;
            return new FuturesContractSpec
            {
                ProviderId = request.DataFeedId ?? string.Empty,
                Symbol = providerSymbol.ToString(),
                Exchange = providerSymbol.Market.ToString(),
                Root = request.FutureRootSymbol,
                PointValue = request.ContractMultiplier,
                TickSize = tick,
                PriceDigits = tick > 0m ? (int)Math.Max(0, -Math.Floor(Math.Log10((double)tick))) : 2,
                Currency = string.IsNullOrEmpty(request.ProfitCurrency) ? "USD" : request.ProfitCurrency
            };
        }

        /// <summary>
        /// The rolls of a continuous contract; a single contract or a non-futures instrument has
        /// none, and the adjustment stays the engine's default.
        /// </summary>
        internal static (IReadOnlyList<FuturesRollEvent>, ContinuousContractAdjustment) ResolveRolls(string serverId, BacktestInstrumentRequest request, Symbol providerSymbol) =>
            ([], ContinuousContractAdjustment.BackAdjustedRatio);
    }
}

namespace WalkForwardAudit
{
    /// <summary>Reads the fill-style names of a request.</summary>
    internal static partial class FillStyleConverter
    {
        /// <summary>The named fill style; none when the request names none.</summary>
        internal static FillStyle? ParseFillStyle(string? fillStyle) =>
            string.IsNullOrWhiteSpace(fillStyle) ? null : Enum.Parse<FillStyle>(fillStyle, true);

        internal static FillStyleSource? ParseFillStyleSource(string? source) =>
            string.IsNullOrWhiteSpace(source) ? null : Enum.Parse<FillStyleSource>(source, true);

        /// <summary>
        /// A table that gives any asset class the cTrader fill style replays cTrader's simulated
        /// feed, whose trading day starts where the feed's does.
        /// </summary>
        internal static bool IsSimulatedFeed(IReadOnlyDictionary<string, string>? fillStyleDefaults) =>
            fillStyleDefaults is not null
            && fillStyleDefaults.Values.Any(value => string.Equals(value, nameof(FillStyle.CTrader), StringComparison.Ordinal));
    }
}
