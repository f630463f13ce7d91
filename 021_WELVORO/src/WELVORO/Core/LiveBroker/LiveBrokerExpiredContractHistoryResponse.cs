/*
 * Holds a broker response of expired-contract bar history, gaps and active rolls, and Validate
 * checks it before use. Validate throws InvalidDataException at the first problem it finds. The
 * order is: any of the three lists null, then each contract entry, then the total bar count, then
 * gaps, then rolls. Empty lists pass. The classes below only carry data, and Validate does all the
 * checking.
 */
using System.IO;

namespace WELVORO.Core.LiveBroker;
public sealed class LiveBrokerExpiredContractHistoryResponse
{
    public List<LiveBrokerExpiredContractBarsDto>? Contracts { get; init; }

    public List<LiveBrokerExpiredContractGapDto>? Gaps { get; init; }

    public List<LiveBrokerContinuationRollDto>? ActiveRolls { get; init; }

    public void Validate()
    {
        // All three lists must be present, even if empty; a null list fails before any entry is
        // checked.
        if (Contracts == null || Gaps == null || ActiveRolls == null)
            throw new InvalidDataException(WELVORO.Core.Resources.StringTable.pS());

        var totalBars = 0;

        foreach (var item in Contracts)
        {
            if (item == null
                || string.IsNullOrWhiteSpace(item.Contract)
                || item.Bars == null)
                throw new InvalidDataException(WELVORO.Core.Resources.StringTable.ps());

            var resolution = item.Resolution;
            // Resolution must equal one of two strings from StringTable, so a null Resolution
            // fails too.
            if (resolution != WELVORO.Core.Resources.StringTable.mS()
                && resolution != WELVORO.Core.Resources.StringTable.mW())
                throw new InvalidDataException(WELVORO.Core.Resources.StringTable.ps());

            totalBars += item.Bars.Count;

            // Every bar needs a StartUtc whose Kind is Utc, so Local or Unspecified times fail;
            // zero volume passes, and prices are not checked.
            var hasInvalidBar = item.Bars.Any(b =>
                b == null
                || b.StartUtc.Kind != DateTimeKind.Utc
                || b.Volume < 0);

            if (hasInvalidBar)
                throw new InvalidDataException(WELVORO.Core.Resources.StringTable.pT());
        }

        // The cap counts bars over all contracts together and runs only after every entry has
        // passed: 5000 plus 4000 bars gives 9000 and fails, while exactly 8192 passes.
        if (totalBars > 8192)
            throw new InvalidDataException(WELVORO.Core.Resources.StringTable.pt());

        // A gap whose UntilUtc equals FromUtc passes; only a reversed range fails.
        var hasInvalidGap = Gaps.Any(b =>
            b == null
            || string.IsNullOrWhiteSpace(b.Contract)
            || b.UntilUtc < b.FromUtc);

        if (hasInvalidGap)
            throw new InvalidDataException(WELVORO.Core.Resources.StringTable.pU());

        // Only the two contract names are checked; Root, the symbols and the dates are not.
        var hasInvalidRoll = ActiveRolls.Any(b =>
            b == null
            || string.IsNullOrWhiteSpace(b.FromContract)
            || string.IsNullOrWhiteSpace(b.ToContract));

        if (hasInvalidRoll)
            throw new InvalidDataException(WELVORO.Core.Resources.StringTable.pu());
    }
}

public sealed class LiveBrokerExpiredContractBarsDto
{
    public string? Contract { get; init; }

    public string? Resolution { get; init; }

    public List<LiveBrokerHistoryBarDto>? Bars { get; init; }

    public LiveBrokerFuturesContractDto? Spec { get; init; }
}

public sealed class LiveBrokerHistoryBarDto
{
    public DateTime StartUtc { get; init; }

    public decimal Open { get; init; }

    public decimal High { get; init; }

    public decimal Low { get; init; }

    public decimal Close { get; init; }

    public long Volume { get; init; }

    public long? TradeCount { get; init; }

    public DateOnly? TradeDate { get; init; }
}

public sealed class LiveBrokerExpiredContractGapDto
{
    public string? Contract { get; init; }

    public string? Resolution { get; init; }

    public DateTime FromUtc { get; init; }

    public DateTime UntilUtc { get; init; }

    public string? Reason { get; init; }
}

public sealed class LiveBrokerContinuationRollDto
{
    public string? Root { get; init; }

    public string? FromContract { get; init; }

    public string? ToContract { get; init; }

    public DateOnly TradeDate { get; init; }

    public DateTime FirstBarUtc { get; init; }

    public string? FromCqgSymbol { get; init; }

    public string? ToCqgSymbol { get; init; }
}
