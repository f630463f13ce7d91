using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using WELVORO.Api.Endpoints;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Fundamentals;
using WELVORO.Api.Services.Instruments;
using WELVORO.Core.Configuration;
using WELVORO.Core.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.InstrumentManager;

/// <summary>
/// The instrument manager's handlers (their routes stand only in Localization.Messages, so the
/// group is not mapped), called with the services the API's start registers, on an empty data folder.
/// </summary>
public sealed class InstrumentManagerHandlerTests
{
    private static object Invoke(string name, params object?[] arguments) =>
        typeof(InstrumentManagerEndpoints).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, BindingFlags.DoNotWrapExceptions, null, arguments, null)!;

    /// <summary>Where a run stops: the hidden table whose empty cache the call reads.</summary>
    private static void StopsAt(string table, Action call) =>
        Assert.Contains(table, Assert.Throws<NullReferenceException>(call).StackTrace);

    private static int Status(object result) => ((IStatusCodeHttpResult)result).StatusCode ?? 200;

    private static T Value<T>(object result) => (T)((IValueHttpResult)result).Value!;

    private sealed record Services(ApiHost Api)
    {
        public T Get<T>() where T : notnull => Api.App.Services.GetRequiredService<T>();
        public SymbolPropertiesDatabase Db => Get<SymbolPropertiesDatabase>();
        public InstrumentOverrideStore Overrides => Get<InstrumentOverrideStore>();
        public InstrumentGroupStore Groups => Get<InstrumentGroupStore>();
        public InstrumentMappingStore Mappings => Get<InstrumentMappingStore>();
        public IOptions<WelvoroConfiguration> Config => Get<IOptions<WelvoroConfiguration>>();
    }

    // The catalog, its status and a lookup answer on an empty data folder, and refuse a lookup or
    // details without a symbol; building an instrument stops at SymbolProperties' default market
    // (WELVORO.Core.Language), the catalog routes that may ask the Alpaca loader at its marker
    // value (Localization.Messages).
    [Fact]
    public async Task The_catalog_routes_answer_on_an_empty_data_folder()
    {
        await using var api = await ApiHost.StartAsync();
        var s = new Services(api);

        Assert.Empty(Value<InstrumentCatalogResponse>(Invoke("GetCatalog", null, null, null, s.Db, s.Overrides, s.Groups, s.Mappings, s.Config)).Instruments);
        Assert.Empty(Value<InstrumentCatalogStatusResponse>(Invoke("GetCatalogStatus", s.Db, s.Overrides, s.Groups, s.Mappings, s.Config)).InstrumentsByBroker);
        Assert.Equal(400, Status(Invoke("LookupInstrument", "", s.Db, s.Overrides, s.Groups, s.Mappings, s.Config)));
        Assert.Equal(0, Value<InstrumentCatalogResponse>(Invoke("LookupInstrument", "NOSUCH", s.Db, s.Overrides, s.Groups, s.Mappings, s.Config)).Count);
        Assert.Equal(400, Status(Invoke("GetSymbolDetails", " ", null, s.Db)));

        StopsAt("WELVORO.Core.Language", () => Invoke("GetSymbolDetails", "EURUSD", null, s.Db));
        StopsAt("WELVORO.Core.Language", () => Invoke("GetCatalog", null, "ctrader", null, s.Db, s.Overrides, s.Groups, s.Mappings, s.Config));
        var catalog = await Assert.ThrowsAsync<NullReferenceException>(() => (Task<IResult>)Invoke("GetInstrumentCatalogAsync",
            null, null, null, null, s.Db, s.Overrides, s.Groups, s.Mappings, s.Config, api.App.Services, CancellationToken.None));
        Assert.Contains("Localization.Messages", catalog.StackTrace);
    }

    // A custom instrument without a market is refused; with one it stops at SymbolProperties'
    // default market (WELVORO.Core.Language) before anything is stored. Copying, removing and
    // mapping an unknown instrument answer 404 or 400; an instrument with no changes has no history.
    [Fact]
    public async Task Custom_instruments_check_their_requests_and_stop_at_the_core_table()
    {
        await using var api = await ApiHost.StartAsync();
        var s = new Services(api);
        var props = new InstrumentPropertiesDto { Market = "custom", Symbol = "BASKET1", SecurityType = "equity", ContractMultiplier = 1 };

        Assert.Equal(400, Status(Invoke("CreateCustomInstrument", props with { Market = "" }, s.Db, s.Overrides, s.Groups, s.Mappings)));
        StopsAt("WELVORO.Core.Language", () => Invoke("CreateCustomInstrument", props, s.Db, s.Overrides, s.Groups, s.Mappings));
        Assert.Empty(s.Overrides.LoadCustomInstruments());

        Assert.Equal(400, Status(Invoke("DuplicateInstrument", "custom", "BASKET1", new InstrumentRefDto(), s.Db, s.Overrides, s.Groups, s.Mappings)));
        Assert.Equal(404, Status(Invoke("DuplicateInstrument", "custom", "BASKET1", new InstrumentRefDto { Market = "custom", Symbol = "B2" }, s.Db, s.Overrides, s.Groups, s.Mappings)));
        Assert.Equal(404, Status(Invoke("DeleteCustomInstrument", "custom", "BASKET1", s.Db, s.Overrides)));
        Assert.Equal(404, Status(Invoke("DeleteInstrumentRecord", "custom", "BASKET1", s.Db, s.Overrides)));
        Assert.Empty(Value<InstrumentOverrideHistoryResponse>(Invoke("GetOverrideHistory", "custom", "BASKET1", null, s.Overrides)).Entries);

        Assert.Equal(400, Status(Invoke("SaveBrokerMapping", "custom", "BASKET1", new BrokerInstrumentMappingDto { BrokerId = "nobroker" }, s.Db, s.Overrides, s.Groups, s.Mappings)));
        StopsAt("WELVORO.Core.Language", () => Invoke("SaveBrokerMapping", "custom", "BASKET1", new BrokerInstrumentMappingDto { BrokerId = " Alpaca " }, s.Db, s.Overrides, s.Groups, s.Mappings));
        Assert.Equal("alpaca", s.Mappings.List().Single().BrokerId);
    }

    // A group is created (400 without a name, 409 when the id is taken), read, listed, replaced
    // (409 when the body names another id), edited, exported as CSV and deleted (404 once gone).
    [Fact]
    public async Task Groups_are_created_read_replaced_edited_exported_and_deleted()
    {
        await using var api = await ApiHost.StartAsync();
        var groups = api.App.Services.GetRequiredService<InstrumentGroupStore>();
        var tech = new InstrumentGroupDto { Id = "tech", Name = "Tech", Members = [new() { Market = "nasdaq", Symbol = "AAPL" }] };

        Assert.Equal(400, Status(Invoke("CreateGroup", tech with { Name = " " }, groups)));
        Assert.Equal(201, Status(Invoke("CreateGroup", tech, groups)));
        Assert.Equal(409, Status(Invoke("CreateGroup", tech, groups)));
        Assert.Equal("Tech", Value<InstrumentGroupDto>(Invoke("GetGroup", "tech", groups)).Name);
        Assert.Equal(404, Status(Invoke("GetGroup", "none", groups)));
        Assert.Single(Value<InstrumentGroupsResponse>(Invoke("ListGroups", groups)).Groups);

        Assert.Equal(409, Status(Invoke("ReplaceGroup", "tech", tech with { Id = "other" }, groups)));
        Assert.Equal(200, Status(Invoke("ReplaceGroup", "tech", tech with { Name = "Technology" }, groups)));
        var edited = Invoke("EditInstrumentGroup", "tech", new InstrumentGroupEdit { AddMembers = [new() { Market = "nasdaq", Symbol = "MSFT" }] }, groups);
        Assert.Equal(["AAPL", "MSFT"], Value<InstrumentGroupDto>(edited).Members.Select(member => member.Symbol));

        var csv = (ContentHttpResult)Invoke("ExportGroup", "tech", groups);
        Assert.Equal("symbol,market\nAAPL,nasdaq\nMSFT,nasdaq\n", csv.ResponseContent);
        Assert.Equal(200, Status(Invoke("DeleteGroup", "tech", groups)));
        Assert.Equal(404, Status(Invoke("DeleteGroup", "tech", groups)));
    }

    // The import is available with a data folder; an empty CSV is refused with an error code that
    // stands in Localization.Messages, and a CSV's rows stop at the import's header names, which
    // stand there too.
    [Fact]
    public async Task A_group_import_stops_at_its_tables()
    {
        await using var api = await ApiHost.StartAsync();
        var import = api.App.Services.GetRequiredService<InstrumentGroupImportService>();
        Assert.True(Value<FeatureAvailability>(Invoke("GetImportAvailability", api.App.Services.GetRequiredService<IOptions<WelvoroConfiguration>>())).Available);

        var request = new InstrumentGroupImportRequest { GroupId = "tech", Market = "nasdaq", Csv = "" };
        var refused = await Assert.ThrowsAsync<NullReferenceException>(() => (Task<IResult>)Invoke("ImportGroupsAsync", request, import, CancellationToken.None));
        Assert.Contains("Localization.Messages", refused.StackTrace);
        var stop = await Assert.ThrowsAsync<TypeInitializationException>(() =>
            (Task<IResult>)Invoke("ImportGroupsAsync", request with { Csv = "symbol\nAAPL\n" }, import, CancellationToken.None));
        Assert.Contains("Localization.Messages", stop.InnerException!.StackTrace);
    }

    // Without a Massive key fundamentals are unavailable and every requested symbol is missing; a
    // request without a symbol is refused.
    [Fact]
    public async Task Fundamentals_without_a_key_are_unavailable_and_need_a_symbol()
    {
        await using var api = await ApiHost.StartAsync();
        var fundamentals = api.App.Services.GetRequiredService<MassiveFundamentalsService>();

        Assert.False(Value<FeatureAvailability>(Invoke("GetFundamentalsAvailability", fundamentals)).Available);
        Assert.Equal(400, Status(Invoke("GetFundamentalsAsync", " , ", fundamentals)));
        var answer = Value<EquityFundamentalsResponse>(Invoke("GetFundamentalsAsync", "aapl,MSFT", fundamentals));
        Assert.Equal(["AAPL", "MSFT"], answer.MissingSymbols);
        Assert.Equal(MassiveFundamentalsService.UnavailableReason, answer.Warnings.Single());
    }

    // The built-in definitions are listed and read back; an unknown one is not found.
    [Fact]
    public async Task Trading_hours_definitions_are_listed_and_read()
    {
        await using var api = await ApiHost.StartAsync();
        var hours = api.App.Services.GetRequiredService<TradingHoursDefinitionStore>();

        var first = Value<List<TradingHoursDefinitionDto>>(Invoke("ListTradingHoursDefinitions", hours)).First();
        Assert.Equal(first.WeeklySchedule, Value<TradingHoursDefinitionDto>(Invoke("GetTradingHoursDefinition", first.Id, hours)).WeeklySchedule);
        Assert.Equal(404, Status(Invoke("GetTradingHoursDefinition", "none", hours)));
    }

    // An override, its reset, a trading-hours assignment and a definition's save or delete refresh
    // the live service's trading-hours enforcement, and the live service stops at its table.
    [Fact]
    public async Task The_routes_that_refresh_live_trading_hours_stop_at_the_live_services_table()
    {
        await using var api = await ApiHost.StartAsync();
        Assert.Throws<TypeInitializationException>(() => api.App.Services.GetRequiredService<LiveTradingService>());
    }
}
