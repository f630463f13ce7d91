using WELVORO.Core.LiveBroker;

namespace App.Memory;

/// <summary>
/// Deterministic synthetic prices for the simulated venue: the same seed, anchor and instrument
/// always give the same quote for the same second. The mid follows the instrument's daily drift,
/// two slow cycles set by its phases, and seeded per-second noise scaled by its volatility.
/// </summary>
internal sealed class SyntheticPriceGenerator
{
    private const int MaximumBarSamples = 120;
    private readonly string mode;
    private readonly ulong seed;
    private readonly DateTime anchorUtc;

    public SyntheticPriceGenerator(string mode, int seed, DateTime anchorUtc)
    {
        this.mode = mode ?? string.Empty;
        this.seed = unchecked((ulong)seed);
        this.anchorUtc = DateTime.SpecifyKind(anchorUtc, DateTimeKind.Utc);
    }

    /// <summary>Builds the venue's instrument for a contract; its cycle phases come from the seed and id.</summary>
    public SimulatedSymbol CreateInstrument(SimulationInstrumentContract contract, long symbolId)
    {
        ArgumentNullException.ThrowIfNull(contract);
        var random = new XorShiftRandom(Mix(seed, (ulong)symbolId));
        return new SimulatedSymbol(
            symbolId,
            contract.SymbolName,
            contract.InstrumentId,
            contract.ProfitCurrency,
            contract.IsCurrencyConversionOnly,
            SimulationInstrumentContract.GetPriceDigits(contract.PriceContract),
            contract.PipPosition,
            contract.QuantityContract,
            contract.PriceContract,
            contract.SyntheticBasePrice,
            contract.SyntheticSpread,
            contract.SyntheticVolatilityFactor,
            contract.SyntheticDriftPerDay,
            random.NextDouble() * 2 * Math.PI,
            random.NextDouble() * 2 * Math.PI,
            contract.InstrumentClass);
    }

    /// <summary>The quote of the second that holds <paramref name="timeUtc"/>, its spread centred on the mid.</summary>
    public Quote2 BuildQuote(SimulatedSymbol instrument, DateTime timeUtc)
    {
        var second = TruncateToSecond(timeUtc);
        var mid = Round(instrument, Mid(instrument, second));
        var half = instrument.Spread / 2m;
        var bid = Round(instrument, Math.Max(0m, mid - half));
        var ask = Round(instrument, mid + half);
        return new Quote2(second, mid, bid, ask, instrument.ToScaledInteger(bid), instrument.ToScaledInteger(ask));
    }

    /// <summary>The bar of [openUtc, openUtc + span), from mids sampled evenly across the span.</summary>
    public Bar2 BuildBar(SimulatedSymbol instrument, DateTime openUtc, TimeSpan span)
    {
        var open = TruncateToSecond(openUtc);
        var seconds = Math.Max(1L, (long)span.TotalSeconds);
        var samples = (int)Math.Min(seconds, MaximumBarSamples);
        decimal first = 0m, high = 0m, low = 0m, last = 0m;
        for (var i = 0; i < samples; i++)
        {
            var price = Round(instrument, Mid(instrument, open.AddSeconds(seconds * i / samples)));
            if (i == 0)
                first = high = low = price;
            high = Math.Max(high, price);
            low = Math.Min(low, price);
            last = price;
        }
        var volumeRandom = new XorShiftRandom(Mix(seed, (ulong)instrument.SymbolId, (ulong)open.Ticks));
        var volume = (long)(seconds * (10 + volumeRandom.NextDouble() * 90));
        return new Bar2(open, first, high, low, last, volume);
    }

    private decimal Mid(SimulatedSymbol instrument, DateTime secondUtc)
    {
        var days = (secondUtc - anchorUtc).TotalDays;
        var noise = new XorShiftRandom(Mix(seed, (ulong)instrument.SymbolId, (ulong)secondUtc.Ticks, (ulong)mode.Length)).NextGaussian();
        var volatility = (double)instrument.VolatilityFactor;
        var logReturn = (double)instrument.DriftPerDay * days
            + volatility * (Math.Sin(2 * Math.PI * days + instrument.PrimaryPhase) * 0.6
                + Math.Sin(2 * Math.PI * days / 7 + instrument.SecondaryPhase) * 0.4
                + noise * 0.05);
        return instrument.BasePrice * (decimal)Math.Exp(logReturn);
    }

    private static decimal Round(SimulatedSymbol instrument, decimal price) =>
        decimal.Round(price, instrument.Digits, MidpointRounding.AwayFromZero);

    private static DateTime TruncateToSecond(DateTime time)
    {
        var utc = DateTime.SpecifyKind(time, DateTimeKind.Utc);
        return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    private static ulong Mix(params ulong[] parts)
    {
        var hash = 0xCBF29CE484222325UL;
        foreach (var part in parts)
            hash = unchecked((hash ^ part) * 0x100000001B3UL);
        return hash;
    }
}
