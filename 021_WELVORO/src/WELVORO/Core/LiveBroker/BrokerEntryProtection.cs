using System.IO;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Entry-order broker protection inputs.
/// </summary>
public sealed record BrokerEntryProtection
{
    /// <summary>
    /// Protection encoding carried by an entry order.
    /// <para>
    /// RelativeDistances</para>: StopLoss / TakeProfit are distances.
    /// <para>
    /// AbsolutePrices</para>: StopLoss / TakeProfit are absolute price levels.
    /// </summary>
    public required BrokerEntryProtectionKind Kind { get; init; }
    /// <summary>
    /// Null means this side is not supplied. Whether a value is a distance or a price depends on
    /// Kind, and at least one side must be set.
    /// </summary>
    public decimal? StopLoss { get; init; }
    public decimal? TakeProfit { get; init; }

    /// <summary>
    /// Builds distance-mode entry protection from optional positive inputs.
    /// </summary>
    public static BrokerEntryProtection RelativeDistances(
        decimal? stopLossDistance,
        decimal? takeProfitDistance)
        => new BrokerEntryProtection
        {
            Kind = BrokerEntryProtectionKind.RelativeDistances,
            StopLoss = stopLossDistance,
            TakeProfit = takeProfitDistance
        }.EnsureValid();

    /// <summary>
    /// Builds absolute-price entry or pending-order protection.
    /// </summary>
    public static BrokerEntryProtection AbsolutePrices(
        decimal? stopLoss,
        decimal? takeProfit)
        => new BrokerEntryProtection
        {
            Kind = BrokerEntryProtectionKind.AbsolutePrices,
            StopLoss = stopLoss,
            TakeProfit = takeProfit
        }.EnsureValid();

    /// <summary>
    /// Validates that the kind is supported, that at least one protection value is supplied,
    /// and that supplied values are positive.
    /// </summary>
    public BrokerEntryProtection EnsureValid()
    {
        switch (Kind)
        {
            case BrokerEntryProtectionKind.RelativeDistances:
            case BrokerEntryProtectionKind.AbsolutePrices:
                // Rejects an entry that would carry no protection at all. A single side on its own
                // is allowed.
                if (!StopLoss.HasValue && !TakeProfit.HasValue)
                    throw new InvalidDataException(
                        "Entry protection requires a stop loss or a take profit.");
                // Each side is checked separately, and a null side passes. Both kinds use the same
                // positivity rule for distances and prices.
                Validate(StopLoss, nameof(StopLoss));
                Validate(TakeProfit, nameof(TakeProfit));
                // Returns the same instance so the factories can validate inline and hand back the
                // checked record.
                return this;
            // Reached when Kind holds a value cast from outside the defined enum members.
            default:
                throw new InvalidDataException(
                    $"Unsupported BrokerEntryProtectionKind: {Kind}.");
        }
    }

    private static void Validate(decimal? value, string name)
    {
        // Zero is rejected along with negatives. For example, StopLoss = 0m throws, while 0.0001m
        // passes.
        if (value.HasValue && value.Value <= 0m)
            throw new InvalidDataException(name + " must be positive when supplied.");
    }
}

/// <summary>
/// Capability metadata describing which entry protection kinds a broker terminal accepts.
/// </summary>
public sealed record EntryProtectionCapabilities
{
    /// <summary>
    /// Whether distance-based protection is accepted at market submit.
    /// </summary>
    public bool MarketRelativeDistances { get; init; }

    /// <summary>
    /// Whether absolute price protection is accepted at market submit.
    /// </summary>
    public bool MarketAbsolutePrices { get; init; }

    /// <summary>
    /// Whether distance-based protection is accepted by pending-entry create / update.
    /// </summary>
    public bool PendingRelativeDistances { get; init; }

    /// <summary>
    /// Whether pending create / update accepts absolute price protection.
    /// </summary>
    public bool PendingAbsolutePrices { get; init; }

    /// <summary>
    /// Configured terminal deadline, in milliseconds, for acknowledging protection after a fill.
    /// </summary>
    public int FillProtectionAcknowledgementMs { get; init; }

    /// <summary>
    /// No protection kind is supported.
    /// </summary>
    public static EntryProtectionCapabilities None { get; } = new();

    /// <summary>Whether the kind is accepted at market submit, or by pending create / update when pending.</summary>
    public bool Supports(BrokerEntryProtectionKind kind, bool pending) => kind switch
    {
        BrokerEntryProtectionKind.RelativeDistances => pending ? PendingRelativeDistances : MarketRelativeDistances,
        BrokerEntryProtectionKind.AbsolutePrices => pending ? PendingAbsolutePrices : MarketAbsolutePrices,
        _ => false,
    };

    /// <summary>
    /// cTrader: distance protection is supported at market and pending entry, while
    /// absolute prices are supported at pending entry only.
    /// </summary>
    public static EntryProtectionCapabilities CTrader { get; } = new()
    {
        MarketRelativeDistances = true,
        PendingRelativeDistances = true,
        PendingAbsolutePrices = true,
        FillProtectionAcknowledgementMs = 5000
    };

    /// <summary>
    /// Simulation supports every protection kind at market and pending entry.
    /// </summary>
    public static EntryProtectionCapabilities Simulation { get; } = new()
    {
        MarketRelativeDistances = true,
        MarketAbsolutePrices = true,
        PendingRelativeDistances = true,
        PendingAbsolutePrices = true
    };

    /// <summary>
    /// Alpaca uses absolute stop-loss and take-profit prices at market and pending entry.
    /// </summary>
    public static EntryProtectionCapabilities Alpaca { get; } = new()
    {
        MarketAbsolutePrices = true,
        PendingAbsolutePrices = true,
        FillProtectionAcknowledgementMs = 5000
    };

    /// <summary>
    /// Whether the requested protection kind can be submitted at market by this declared terminal.
    /// </summary>
    public bool SupportsMarket(BrokerEntryProtectionKind kind) => kind switch
    {
        BrokerEntryProtectionKind.RelativeDistances => MarketRelativeDistances,
        BrokerEntryProtectionKind.AbsolutePrices => MarketAbsolutePrices,
        _ => false
    };

    /// <summary>
    /// Whether the requested protection kind can be submitted at pending creation/update by this
    /// declared terminal.
    /// </summary>
    public bool SupportsPending(BrokerEntryProtectionKind kind) => kind switch
    {
        BrokerEntryProtectionKind.RelativeDistances => PendingRelativeDistances,
        BrokerEntryProtectionKind.AbsolutePrices => PendingAbsolutePrices,
        _ => false
    };
}
