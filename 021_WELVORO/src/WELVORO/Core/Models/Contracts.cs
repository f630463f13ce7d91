/*
 * Defines value types that describe where an instrument is executed and how an entry order is
 * protected. EntryProtection values are built through factory methods that set a mode with its
 * stop loss and take profit and run Validate before returning them. AlignRelativeDistances then
 * snaps fill-relative distances to a step size.
 */
namespace WELVORO.Core.Models;

/// <summary>
/// Compared by value across all six identifiers; every identifier except InstrumentId may be null.
/// </summary>
public readonly record struct EngineInstrumentExecutionScope(
    string InstrumentId,
    string? ExecutionAccountId,
    string? ExecutionBrokerId,
    string? ExecutionBrokerAccountId,
    string? DataFeedId,
    string? DataFeedAccountId);

public sealed record EntryProtection
{
    public required EntryProtectionMode Mode { get; init; }
    public decimal? StopLoss { get; init; }
    public decimal? TakeProfit { get; init; }
    public static EntryProtection ExplicitlyUnprotected()
    {
        var protection = new EntryProtection { Mode = EntryProtectionMode.ExplicitlyUnprotected };
        Validate(protection);
        return protection;
    }

    public static EntryProtection AbsolutePrices(decimal? stopLoss = null, decimal? takeProfit = null)
    {
        var protection = new EntryProtection { Mode = EntryProtectionMode.AbsolutePrices, StopLoss = stopLoss, TakeProfit = takeProfit };
        Validate(protection);
        return protection;
    }

    public static EntryProtection FillRelativeDistances(decimal? stopLoss = null, decimal? takeProfit = null)
    {
        var protection = new EntryProtection { Mode = EntryProtectionMode.FillRelativeDistances, StopLoss = stopLoss, TakeProfit = takeProfit };
        Validate(protection);
        return protection;
    }

    /// <summary>
    /// Example with step 0.25: a distance of 0.6 gives 2.4 steps, which rounds to 2, so the result
    /// is 0.5. A distance of 0.1 gives 0.4 steps, which rounds to 0, and Math.Max lifts that to
    /// 0.25. Null and non-positive values pass through unchanged. Any mode other than
    /// FillRelativeDistances returns this same instance.
    /// </summary>
    public EntryProtection AlignRelativeDistances(decimal step)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(step);
        decimal? Align(decimal? value) =>
            value is null ? null :
            value.Value <= 0m ? value :
            System.Math.Max(step, System.Math.Round(value.Value / step, System.MidpointRounding.AwayFromZero) * step);

        return Mode is EntryProtectionMode.FillRelativeDistances
            ? this with { StopLoss = Align(StopLoss), TakeProfit = Align(TakeProfit) }
            : this;
    }

    internal static void Validate(EntryProtection protection)
    {
        System.ArgumentNullException.ThrowIfNull(protection, nameof(protection));
        // Rejects casts of integers that name no enum member.
        if (!System.Enum.IsDefined(protection.Mode))
        {
            throw new System.ArgumentException($"Protection mode {protection.Mode} is not allowed for entry placement.", nameof(protection));
        }
        if (protection.Mode is EntryProtectionMode.ExplicitlyUnprotected)
        {
            if (protection.StopLoss is not null || protection.TakeProfit is not null)
            {
                throw new System.ArgumentException("Explicitly unprotected entries must not carry stop loss or take profit.", nameof(protection));
            }
            return;
        }
        // Any other defined mode returns here without checking its values.
        if (protection.Mode is not (EntryProtectionMode.AbsolutePrices or EntryProtectionMode.FillRelativeDistances))
        {
            return;
        }
        if (protection.StopLoss is null && protection.TakeProfit is null)
        {
            throw new System.ArgumentException($"{protection.Mode}: stop loss or take profit must be present.", nameof(protection));
        }
        // A comparison against a null nullable is false, so a missing side passes and only present
        // values must be above zero.
        if (protection.StopLoss <= 0m || protection.TakeProfit <= 0m)
        {
            throw new System.ArgumentException($"{protection.Mode}: entry protection values must be positive.", nameof(protection));
        }
    }

}
