using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using Xunit;

namespace WELVORO.Tests.MarketDataRisk;

/// <summary>
/// The roll table's override rules on an empty data folder: a manual roll date must be a
/// business day after the predecessor's roll and before expiry, it is kept as an instrument
/// override and reverts to the rule when deleted, and a contract that has rolled takes no change.
/// </summary>
public sealed class FuturesRollTableTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("roll-").FullName;
    private readonly FuturesRollTableService _service;
    private readonly int _year = DateTime.UtcNow.Year + 2;

    public FuturesRollTableTests()
    {
        _service = new FuturesRollTableService(new WelvoroConfiguration { DataFolder = _folder }, new SymbolPropertiesDatabase(_folder));
        FuturesRollOverrides.Invalidate();
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private string March => "ESH" + _year % 100;

    private static DateOnly Weekday(DateOnly date, DayOfWeek day)
    {
        while (date.DayOfWeek != day) date = date.AddDays(1);
        return date;
    }

    private async Task<int> RejectedAsync(DateOnly date)
    {
        var error = await Assert.ThrowsAsync<FuturesRollTableException>(() =>
            _service.SetOverrideAsync("rithmic", March, date, null, false, false, false, CancellationToken.None));
        Assert.Equal(FuturesRollErrorCodes.InvalidRequest, error.Code);
        return error.StatusCode;
    }

    [Fact]
    public async Task A_manual_roll_date_is_checked_kept_and_reverted()
    {
        var rule = await _service.GetRowAsync("rithmic", March, CancellationToken.None);
        Assert.False(rule.RollDateOverridden);

        Assert.Equal(400, await RejectedAsync(Weekday(new DateOnly(_year, 3, 1), DayOfWeek.Saturday)));
        Assert.Equal(400, await RejectedAsync(Weekday(new DateOnly(_year, 3, 25), DayOfWeek.Monday)));   // after the third-Friday expiry
        Assert.Equal(400, await RejectedAsync(Weekday(new DateOnly(_year - 1, 12, 1), DayOfWeek.Monday))); // before December's roll

        var chosen = Weekday(new DateOnly(_year, 3, 2), DayOfWeek.Tuesday);
        var row = await _service.SetOverrideAsync("rithmic", March, chosen, 1.25m, false, false, false, CancellationToken.None);
        Assert.Equal(chosen, row.RollTradingDate);
        Assert.True(row.RollDateOverridden);
        Assert.Equal(rule.RollTradingDate, row.RuleRollTradingDate);
        Assert.Equal(1.25m, row.Offset);

        _service.DeleteOverride("rithmic", March);
        FuturesRollOverrides.Invalidate();
        var reverted = await _service.GetRowAsync("rithmic", March, CancellationToken.None);
        Assert.Equal(rule.RollTradingDate, reverted.RollTradingDate);
        Assert.Null(reverted.Offset);
    }

    [Fact]
    public async Task Unknown_unlisted_and_rolled_contracts_are_refused()
    {
        await Assert.ThrowsAsync<FuturesRollTableException>(() => _service.GetRowAsync("rithmic", "NOPE", CancellationToken.None));
        await Assert.ThrowsAsync<FuturesRollTableException>(() => _service.GetRowAsync("rithmic", "ESF" + _year % 100, CancellationToken.None));

        var rolled = await Assert.ThrowsAsync<FuturesRollTableException>(() => _service.SetOverrideAsync(
            "rithmic", "ESH24", new DateOnly(2024, 3, 12), null, false, false, false, CancellationToken.None));
        Assert.Contains("already rolled", rolled.Message);
    }

    [Fact]
    public async Task A_root_lists_its_rolls_in_the_range()
    {
        var from = new DateOnly(_year, 1, 1);
        var rows = await _service.ListAsync("rithmic", "ES", from, from.AddMonths(12).AddDays(-1), CancellationToken.None);
        Assert.Equal(["ESH", "ESM", "ESU", "ESZ"], rows.Select(row => row.Symbol[..3]));
        Assert.All(rows, row => Assert.InRange(row.RollTradingDate, from, from.AddMonths(12)));
    }

    [Fact]
    public void A_roll_offset_pairs_daily_closes_only_from_the_pricing_session()
    {
        // The roll on Thursday 2025-03-13 is priced from Wednesday's session. June has no bar for
        // that session, so its Tuesday close may not be paired with March's Wednesday close and
        // frozen; the first common bar after the roll prices it instead, and that never freezes.
        var roll = new DateTime(2025, 3, 13, 14, 0, 0, DateTimeKind.Utc);
        static Bar Daily(string symbol, int day, decimal close) =>
            new(Symbol.Parse(symbol), new DateTime(2025, 3, day, 12, 0, 0, DateTimeKind.Utc), close, close, close, close, 1L, Timeframe.Daily);
        Bar[] march = [Daily("ESH5", 11, 5700m), Daily("ESH5", 12, 5710m), Daily("ESH5", 14, 5720m)];
        Bar[] june = [Daily("ESM5", 11, 5760m), Daily("ESM5", 14, 5790m)];

        var prices = FuturesRollOffsets.TryPrice(roll, march, june, null, null);

        Assert.Equal((FuturesRollOffsetSource.FirstCommonBarAfterRoll, 5720m, 5790m), (prices!.Source, prices.FromPrice, prices.ToPrice));
        Assert.False(FuturesRollOffsets.CanFreeze(prices.Source, roll, roll.AddDays(7)));
    }
}
