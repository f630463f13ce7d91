using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Alpaca;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Instruments;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using Xunit;

namespace WELVORO.Tests.InstrumentManager;

public sealed class InstrumentManagerRuleTests
{
    // The Alpaca listing joins the catalog with no filter and for the Alpaca feed, not for another
    // broker; the query matches its description, and a group lists it by market and symbol.
    [Fact]
    public async Task The_catalog_takes_the_alpaca_listing_by_filter_query_and_group()
    {
        var folder = Directory.CreateTempSubdirectory("catalog-").FullName;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AlpacaInstrumentCatalog.PathFor(folder))!);
            await File.WriteAllTextAsync(AlpacaInstrumentCatalog.PathFor(folder), JsonSerializer.Serialize(new[]
            {
                new AlpacaInstrumentListing("1", "us_equity", "AAPL", "Apple Inc.", "NASDAQ", "active", true, true, true, true, true),
                new AlpacaInstrumentListing("2", "us_equity", "MSFT", "Microsoft Corp.", "NASDAQ", "active", true, true, true, true, true)
            }));
            var groups = new InstrumentGroupStore(Path.Combine(folder, "groups"), NullLogger<InstrumentGroupStore>.Instance);
            groups.Save(new InstrumentGroupDto { Id = "tech", Name = "Tech", Members = [new() { Market = "alpaca", Symbol = "AAPL" }] });
            var builder = new InstrumentCatalogBuilder(new SymbolPropertiesDatabase(folder), new InstrumentOverrideStore(folder), groups,
                new InstrumentMappingStore(Path.Combine(folder, "mappings"))) { DataFolder = folder };

            var apple = Assert.Single(builder.BuildCatalog(null, null, "apple"));
            Assert.Equal(["tech"], apple.GroupIds);
            Assert.True(apple.IsListingOnly);
            Assert.Equal(2, builder.BuildCatalog(null, "alpaca", null).Count);
            Assert.Empty(builder.BuildCatalog("interactivebrokers", null, null));
            Assert.Equal(2, builder.CountForBroker("Alpaca"));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    // Roll fields: an unknown rule or a day count outside 1..60 is refused; known names are taken
    // in any case and stored under their canonical spelling.
    [Fact]
    public void Override_roll_fields_are_checked_and_normalized()
    {
        Assert.NotNull(InstrumentManagerMapper.ValidateRollFields(new InstrumentOverrideRequest { RollRule = "sometimes" }));
        Assert.NotNull(InstrumentManagerMapper.ValidateRollFields(new InstrumentOverrideRequest { RollDaysBeforeExpiry = 61 }));
        var rule = InstrumentManagerMapper.RollRules[0];
        var request = new InstrumentOverrideRequest { RollRule = rule.ToUpperInvariant(), RollDaysBeforeExpiry = 5 };
        Assert.Null(InstrumentManagerMapper.ValidateRollFields(request));

        var row = InstrumentManagerMapper.ToOverride(request, "cme", "ES");
        Assert.Equal(rule, row.RollRule);
        Assert.False(InstrumentManagerMapper.IsEmpty(row));
    }

    // A contract value set to zero, or a maintenance margin above the initial one, is refused.
    [Fact]
    public void Contract_values_must_be_positive_and_margins_ordered()
    {
        var row = new SymbolPropertiesOverride { Market = "cme", Symbol = "ES", InitialMarginPerContract = 100m, MaintenanceMarginPerContract = 150m };
        Assert.Contains("MaintenanceMarginPerContract", InstrumentManagerMapper.ValidateContractValues(row, null!, null!));
        Assert.Contains("TickValue", InstrumentManagerMapper.ValidateContractValues(row with { TickValue = 0m }, null!, null!));
        Assert.Null(InstrumentManagerMapper.ValidateContractValues(row with { MaintenanceMarginPerContract = 80m }, null!, null!));
    }

    // A stored definition reads back as the weekly hours it was written from, a session up to the
    // day's end as "24:00" and one past midnight cut into one entry a day; a holiday with hours keeps them.
    [Fact]
    public void Trading_hours_definitions_read_back_as_written()
    {
        var dto = new TradingHoursDefinitionDto
        {
            Id = "fx",
            Name = "FX",
            Timezone = "UTC",
            WeeklySchedule = [new() { DayOfWeek = 1, OpenHHmm = "09:30", CloseHHmm = "24:00" }],
            Holidays = [new() { Date = "2026-12-24", Closed = false, OpenHHmm = "09:30", CloseHHmm = "13:00" }]
        };
        var back = InstrumentManagerMapper.ToDto(InstrumentManagerMapper.FromDto(dto));
        Assert.Equal(dto.WeeklySchedule, back.WeeklySchedule);
        Assert.Equal(dto.Holidays, back.Holidays);

        var overnight = InstrumentManagerMapper.ToDto(new TradingHoursDefinition { Id = "o", Intervals = [new() { StartSecond = 79200, EndSecond = 90000 }] });
        Assert.Equal(["0 22:00-24:00", "1 00:00-01:00"], overnight.WeeklySchedule.Select(w => $"{w.DayOfWeek} {w.OpenHHmm}-{w.CloseHHmm}"));
    }
}
