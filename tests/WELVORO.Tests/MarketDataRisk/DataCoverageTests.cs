/*
 * Each refused query's error code is read straight from the thrown validation exception. The
 * calendar check writes a generated session file into a temporary data folder and reads back its
 * readiness and coverage bounds.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.MarketDataRisk;

/// <summary>
/// The data coverage query's refusals, each with the code the coverage route answers, and the
/// generated-calendar status that the coverage check asks before trusting a stock calendar. (The
/// coverage of a file itself stops at the hidden ProviderCatalog table when the feed is compared.)
/// </summary>
public sealed class DataCoverageTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("coverage-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Parses a query that must fail and returns the thrown exception's error code. The fourth
    /// argument is always null here.
    /// </summary>
    private static string Refusal(string? feed, string? account, string? symbols) =>
        Assert.Throws<DataCoverageValidationException>(() => DataCoverageService.ParseQuery(feed, account, symbols, null)).ErrorCode;

    [Fact]
    public void A_query_without_a_known_feed_a_safe_account_or_one_to_200_symbols_is_refused()
    {
        Assert.Equal(DataCoverageService.ErrorFeedRequired, Refusal(" ", null, "AAPL"));
        Assert.Equal(DataCoverageService.ErrorInvalidFeed, Refusal("nasdaq-direct", null, "AAPL"));
        // An account holding a parent-folder step such as "../other" is refused.
        Assert.Equal(DataCoverageService.ErrorInvalidAccount, Refusal("ctrader", "../other", "EURUSD"));
        // A list made only of commas and blanks holds no symbols.
        Assert.Equal(DataCoverageService.ErrorSymbolsRequired, Refusal("alpaca", null, " , ,"));
        // Builds one more distinct symbol (S0, S1, …) than the limit allows.
        var tooMany = string.Join(',', Enumerable.Range(0, DataCoverageService.MaxSymbols + 1).Select(i => "S" + i));
        Assert.Equal(DataCoverageService.ErrorTooManySymbols, Refusal("alpaca", null, tooMany));
    }

    [Fact]
    public void A_market_calendar_is_ready_once_its_generated_file_holds_sessions()
    {
        var service = new TradingCalendarService(new WelvoroConfiguration { DataFolder = _folder }, NullLogger<TradingCalendarService>.Instance);
        // The data folder is empty, so no market has a calendar yet.
        Assert.False(service.GetStatus("xnys").IsReady);

        // Generated calendars live under trading-calendars/automated in the data folder, one JSON
        // file per upper-case market code.
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "trading-calendars", "automated")).FullName;
        var file = new TradingCalendarAutomatedCalendarFile
        {
            Market = "XNYS",
            CoverageStart = new DateOnly(2025, 1, 2),
            CoverageEnd = new DateOnly(2025, 1, 3),
            Sessions = [new TradingCalendarAutomatedSessionRecord { Date = new DateOnly(2025, 1, 2), OpenTime = "09:30", CloseTime = "16:00" }],
        };
        // The file is written with camelCase property names, the form the service reads back here.
        var json = JsonSerializer.Serialize(file, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        File.WriteAllText(Path.Combine(folder, "XNYS.json"), json);

        // The market code is trimmed and matched without regard to case, so " xnys " finds
        // XNYS.json.
        var status = service.GetStatus(" xnys ");
        Assert.True(status.IsReady);
        Assert.Equal(new DateOnly(2025, 1, 2), status.CoverageStart);
        Assert.Equal(new DateOnly(2025, 1, 3), status.CoverageEnd);
    }
}
