/*
 * Describes the tick grid of a cTrader instrument as a table of price bands, each with its own
 * increment. The factories build one-band tables and pass them through EnsureValid. EnsureValid
 * requires lower edges that rise strictly from zero, and the band lookup depends on that order.
 * The grid then answers which increment applies at a price and whether a price lies on it. It also
 * recovers an exact decimal price from one that travelled as a double, and accepts it only when no
 * other aligned price nearby maps to the same double.
 */
using WELVORO.Core.Models;
using System.IO;

namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerPriceContract
{
    public required PriceIncrementRule[] IncrementRules { get; init; }

    /// <summary>
    /// Smallest increment across all bands; Min throws on an empty table, which EnsureValid
    /// rejects.
    /// </summary>
    public decimal MinimumIncrement => IncrementRules.Min(static rule => rule.Increment);

    public static LiveBrokerPriceContract Fixed(decimal increment, string instrumentIdentity) =>
        new LiveBrokerPriceContract { IncrementRules = [new PriceIncrementRule(0m, increment)] }
            .EnsureValid(instrumentIdentity);

    /// <summary>
    /// Turns a count of decimal digits into an increment of 10^-digits; 28 is the most decimal
    /// places a decimal can hold.
    /// </summary>
    public static LiveBrokerPriceContract FromDecimalDigits(int digits, string instrumentIdentity)
    {
        bool invalid = digits < 0 || digits > 28;
        if (invalid)
        {
            throw new InvalidDataException(
                $"{instrumentIdentity} cTrader broker Digits {digits} outside 0..28.");
        }

        // Repeated exact decimal division: digits 3 gives 1, 0.1, 0.01, 0.001, while digits 0
        // leaves 1.
        decimal increment = 1m;
        int ordinal = 0;
        while (ordinal < digits)
        {
            increment /= 10m;
            ordinal++;
        }

        return Fixed(increment, instrumentIdentity);
    }

    public LiveBrokerPriceContract EnsureValid(string instrumentIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instrumentIdentity);
        PriceIncrementRule[] rules = IncrementRules;
        if (rules is not { Length: > 0 })
        {
            throw new InvalidDataException($"{instrumentIdentity} retains no increment-binade table.");
        }

        decimal? previousLower = null;
        for (int ordinal = 0; ordinal < rules.Length; ordinal++)
        {
            PriceIncrementRule rule = rules[ordinal];
            if (rule.LowerEdge < 0m || rule.Increment <= 0m)
            {
                throw new InvalidDataException(
                    $"{instrumentIdentity} increment rule with lower edge {rule.LowerEdge} and increment {rule.Increment} is invalid.");
            }

            // Each lower edge must exceed the one before, so bands are half-open [edge, next edge)
            // and sorted for the binary search in ResolveIncrement.
            if (previousLower is { } previous && rule.LowerEdge <= previous)
            {
                throw new InvalidDataException(
                    $"{instrumentIdentity} half-open binades overlap.");
            }

            previousLower = rule.LowerEdge;
        }

        // The table must start at zero so that every non-negative price falls in some band.
        if (IncrementRules[0].LowerEdge != 0m)
        {
            throw new InvalidDataException(
                $"{instrumentIdentity} increment table omits low-price coverage at zero.");
        }

        return this;
    }

    public decimal ResolveIncrement(decimal price)
    {
        if (price < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(price), "cTrader prices cannot be negative.");
        }

        PriceIncrementRule[] rules = IncrementRules;
        if (rules is not { Length: > 0 })
        {
            throw new InvalidOperationException("No cTrader increment table is configured.");
        }

        // Finds the last band whose lower edge is at most price, which relies on the order
        // EnsureValid checks. The middle rounds up so that low = middle always moves the search.
        // With bands at 0 and 10 and price 12: low 0, high 1, middle 1, and since edge 10 <= 12,
        // low becomes 1 and band 1's increment is returned.
        int low = 0;
        int high = rules.Length - 1;
        while (low < high)
        {
            int middle = low + (high - low + 1) / 2;
            if (rules[middle].LowerEdge <= price)
            {
                low = middle;
            }
            else
            {
                high = middle - 1;
            }
        }

        return rules[low].Increment;
    }

    public bool IsAligned(decimal price)
    {
        if (price < 0m)
        {
            return false;
        }

        // Aligned means an exact multiple of the increment for the price's own band; 1.25 with
        // increment 0.05 leaves remainder 0.
        return price % ResolveIncrement(price) == 0m;
    }

    public bool TryCanonicalizeBinary64TransportPrice(
        decimal receivedPrice, decimal nearestGridPrice, out decimal canonicalPrice)
    {
        // canonicalPrice keeps the received value whenever a check fails. On success, the grid
        // price rounds to the same double as the received price, lies on the grid, and is the only
        // nearby aligned price with that double.
        canonicalPrice = receivedPrice;
        if (receivedPrice <= 0m
            || !double.IsFinite((double)receivedPrice)
            || nearestGridPrice <= 0m
            || (double)nearestGridPrice != (double)receivedPrice
            || !IsAligned(nearestGridPrice)
            || !IsUniqueBinary64Preimage(nearestGridPrice))
        {
            return false;
        }

        canonicalPrice = nearestGridPrice;
        return true;
    }

    private bool IsUniqueBinary64Preimage(decimal price)
    {
        // For every band's increment, tests the multiples floor(price / increment) - 1 through +
        // 1, apart from price itself. Any such candidate that is aligned under its own band and
        // casts to the same double makes price ambiguous. Price 1.23 with increment 0.01 tests
        // 1.22 and 1.24.
        double exactBinary64 = (double)price;
        PriceIncrementRule[] rules = IncrementRules;
        for (int ordinal = 0; ordinal < rules.Length; ordinal++)
        {
            PriceIncrementRule rule = rules[ordinal];
            decimal lowerMultiple;
            try
            {
                lowerMultiple = decimal.Floor(price / rule.Increment);
            }
            catch (OverflowException)
            {
                // If the quotient overflows, uniqueness cannot be shown, so the price counts as
                // ambiguous.
                return false;
            }

            for (int offset = -1; offset <= 1; offset++)
            {
                decimal multiple;
                try
                {
                    multiple = lowerMultiple + offset;
                }
                catch (OverflowException)
                {
                    // A candidate that overflows is skipped instead of failing the whole check.
                    continue;
                }

                if (multiple < 0m)
                {
                    continue;
                }

                decimal candidate;
                try
                {
                    candidate = multiple * rule.Increment;
                }
                catch (OverflowException)
                {
                    continue;
                }

                if (candidate == price)
                {
                    continue;
                }

                if (IsAligned(candidate) && (double)candidate == exactBinary64)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
