/*
 * Encodes the spot-crypto order rules for Interactive Brokers: which time-in-force values are
 * accepted, how a buy limit is rounded to a price increment, how symbol text becomes a BASE/USD
 * pair, a tiered commission estimate, and a check that a sell does not exceed the holding. Every
 * member is static and keeps no mutable state, so calls can come in any order, and invalid input
 * is refused with an exception rather than adjusted.
 */
namespace WELVORO.Core.LiveBroker;

/// <summary>Interactive Brokers spot-crypto contract, quote and fee rules.</summary>
public static class InteractiveBrokersCryptoRules
{
    public const string SecType = "CRYPTO", QuoteCurrency = "USD", Paxos = "PAXOS", ZeroHash = "ZEROHASH", ZeroHashEurope = "ZEROHASHE";
    public const decimal MinimumCommission = 1.75m, MaximumCommissionPercent = 1m;
    /// <summary>
    /// Rates are percentages of traded USD. Bounds are cumulative monthly volume, and an upper
    /// bound of 0 marks the last, unbounded tier, so EstimateCommission relies on this ascending
    /// order.
    /// </summary>
    public static IReadOnlyList<(decimal UpperBoundUsd, decimal Rate)> CommissionTiers { get; } = [(100000, .18m), (1000000, .15m), (0, .12m)];
    public static IReadOnlyList<string> Exchanges { get; } = [Paxos, ZeroHash, ZeroHashEurope];
    public static IReadOnlyList<string> SupportedTimeInForce { get; } = ["ioc", "gtc", "day"];
    public const string MarketTimeInForce = "ioc";

    public static string ResolveTimeInForce(bool isMarket, string? requested)
    {
        // A null request defaults to IOC for market orders and GTC otherwise. Input is trimmed and
        // lower-cased before both checks, so " GTC " is accepted as "gtc".
        var text = (requested ?? (isMarket ? MarketTimeInForce : "gtc")).Trim().ToLowerInvariant();
        if (isMarket && text != MarketTimeInForce) throw new NotSupportedException("IB crypto supports IOC market orders only: " + requested);
        return !isMarket && !SupportedTimeInForce.Contains(text, StringComparer.Ordinal) ? throw new NotSupportedException("IB crypto supports GTC (SwingTer), DAY (AlwaysTer) and IOC (market) only: " + requested) : text;
    }

    /// <summary>Rounds the ask up to the next price increment so a buy limit is marketable.</summary>
    public static decimal MarketableBuyLimit(decimal ask, decimal tick)
    {
        if (ask <= 0) throw new ArgumentOutOfRangeException(nameof(ask), ask, "crypto lacks a positive live quote for a marketable buy limit");
        if (tick <= 0) throw new ArgumentOutOfRangeException(nameof(tick), tick, "crypto price increment must be positive");
        // Example: an ask of 100.03 with a tick of 0.05 gives 2000.6, which rounds up to 2001, for
        // a limit of 100.05. An ask already on the increment is returned unchanged.
        return decimal.Ceiling(ask / tick) * tick;
    }

    public static IReadOnlyList<string> PaxosCoins { get; } = [
        "AAVE","ADA","ALGO","AVAX","BAT","BCH","BTC","COMP","CRV","DOGE","DOT","ENJ","ETH","GRT","LINK","LTC","MANA","MKR","PAX","PAXG","SKL","SNX","SUSHI","UMA","UNI"
    ];
    public static IReadOnlyList<string> ZeroHashOnlyCoins { get; } = [
        "CHR","FORTH","KAVA","KSM","LPT","LRC","LUNA","MATIC","MIR","NKN","REN","SUSD","UST","YFI","ZRX","SOL"
    ];
    public static bool IsCryptoExchange(string? exchange) => exchange is not null && Exchanges.Contains(exchange.Trim().ToUpperInvariant(), StringComparer.Ordinal);

    public static bool TryParsePair(string? symbolText, out string baseAsset)
    {
        var value = symbolText?.Trim().ToUpperInvariant() ?? string.Empty;
        baseAsset = string.Empty;
        // Suffixes are tried longest first, and the first one that matches a value without
        // separators decides the result, so BTCUSDT yields BTC instead of falling through to USD.
        // The base must be 1 to 10 ASCII letters or digits, and on any false result baseAsset
        // stays empty.
        foreach (var suffix in new[] { "ZUSD", "USDT", "USD" })
        {
            if (!value.EndsWith(suffix, StringComparison.Ordinal) || value.Length <= suffix.Length || value.IndexOfAny(['/', '.', '-']) >= 0) continue;
            var b = value[..^suffix.Length]; return !string.IsNullOrEmpty(b) && b.Length <= 10 && b.All(char.IsAsciiLetterOrDigit) ? (baseAsset = b) is not null : false;
        }
        // Separated forms such as eth-usd are split at the first '/', '.' or '-'. They are
        // accepted only when the quote is exactly USD and the base is non-empty.
        var i = value.IndexOfAny(['/', '.', '-']);
        if (i <= 0 || value[(i + 1)..] != "USD") return false;
        baseAsset = value[..i];
        return true;
    }
    /// <summary>Canonical BASE/USD form of a recognized crypto pair.</summary>
    public static string NormalizePair(string? symbolText)
        => !TryParsePair(symbolText, out var baseAsset) ? throw new ArgumentException($"Unsupported IBKR crypto pair: {symbolText}", nameof(symbolText)) : baseAsset + "/" + QuoteCurrency;
    /// <summary>Order commission estimate in USD from the tier schedule, bounded by the minimum and the percentage cap.</summary>
    public static decimal EstimateCommission(decimal tradeValue, decimal priorMonthlyTradeValue = 0)
    {
        if (tradeValue < 0) throw new ArgumentOutOfRangeException(nameof(tradeValue), tradeValue, "trade value must be non-negative");
        if (priorMonthlyTradeValue < 0) throw new ArgumentOutOfRangeException(nameof(priorMonthlyTradeValue), priorMonthlyTradeValue, "prior value must be non-negative");
        if (tradeValue == 0) return 0;
        var commission = 0m; var monthStart = priorMonthlyTradeValue; var remaining = tradeValue;
        foreach (var tier in CommissionTiers)
        {
            // Each bounded tier bills only what remains below its bound after the month's earlier
            // volume. Example: a prior volume of 90,000 and a trade of 20,000 bill 10,000 at 0.18%
            // (18) and 10,000 at 0.15% (15), for 33.
            var band = tier.UpperBoundUsd == 0 ? remaining : Math.Max(0, tier.UpperBoundUsd - monthStart);
            var billable = Math.Min(remaining, band);
            commission += billable * tier.Rate / 100m; remaining -= billable; monthStart += billable;
            if (remaining <= 0) break;
        }
        var cap = tradeValue * MaximumCommissionPercent / 100m;
        // The cap is applied after the minimum, so the cap wins on small trades. A 100 USD trade
        // costs 0.18, is raised to 1.75, then is capped at 1.00.
        return Math.Min(Math.Max(commission, MinimumCommission), cap);
    }
    /// <summary>Refuses a spot crypto sell larger than the holding left after working sell orders;
    /// shorting is not supported.</summary>
    public static void EnsureSellWithinHolding(string pair, decimal sellQuantity, decimal holdingQuantity, decimal workingSellQuantity)
    {
        if (sellQuantity <= 0) throw new ArgumentOutOfRangeException(nameof(sellQuantity), sellQuantity, "sell order quantity must be positive");
        // Negative holdings or working quantities count as zero. Available can still go negative
        // when working sells exceed the holding, and any positive sell is then refused.
        var available = Math.Max(0, holdingQuantity) - Math.Max(0, workingSellQuantity);
        if (sellQuantity > available) throw new InvalidOperationException($"refusing an unfunded spot crypto SELL/long-close order; shorting is disabled: {pair} requested {sellQuantity:0.########} but only {Math.Max(0, available):0.########} is available (holding {Math.Max(0, holdingQuantity):0.########}, working sells {Math.Max(0, workingSellQuantity):0.########})");
    }
}
