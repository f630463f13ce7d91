using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Fundamentals;
using WELVORO.Api.Services.Instruments;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Core.Services;

namespace WELVORO.Api.Endpoints;

/// <summary>The instrument manager's handlers that its mapping names beside the ones of InstrumentManagerEndpoints.cs.</summary>
public static partial class InstrumentManagerEndpoints
{
    // ── Catalog ──────────────────────────────────────────────────────────

    /// <summary>The catalog of one broker (all when none is given), matching the query, narrowed to a group's members.</summary>
    private static IResult GetCatalog(
        string? query,
        string? brokerId,
        string? groupId,
        SymbolPropertiesDatabase db,
        InstrumentOverrideStore overrideStore,
        InstrumentGroupStore groupStore,
        InstrumentMappingStore mappingStore,
        IOptions<WelvoroConfiguration> welvoroConfig)
    {
        var instruments = new InstrumentCatalogBuilder(db, overrideStore, groupStore, mappingStore)
            {
                DataFolder = welvoroConfig.Value.DataFolder
            }.BuildCatalog(brokerId, null, query)
            .Where(instrument => string.IsNullOrWhiteSpace(groupId) || instrument.GroupIds.Contains(groupId.Trim(), StringComparer.OrdinalIgnoreCase))
            .ToList();
        return Results.Ok(new InstrumentCatalogResponse { Instruments = instruments, Count = instruments.Count });
    }

    /// <summary>How many instruments each broker market of the symbol database holds, and the size of the Alpaca listing.</summary>
    private static IResult GetCatalogStatus(
        SymbolPropertiesDatabase db,
        InstrumentOverrideStore overrideStore,
        InstrumentGroupStore groupStore,
        InstrumentMappingStore mappingStore,
        IOptions<WelvoroConfiguration> welvoroConfig)
    {
        var builder = new InstrumentCatalogBuilder(db, overrideStore, groupStore, mappingStore) { DataFolder = welvoroConfig.Value.DataFolder };
        var brokers = db.GetAll()
            .Select(item => TradingVenueIds.TryNormalize(item.Market, out var venue) ? venue : null)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return Results.Ok(new InstrumentCatalogStatusResponse
        {
            InstrumentsByBroker = brokers.ToDictionary(broker => broker, builder.CountForBroker, StringComparer.OrdinalIgnoreCase),
            AlpacaListings = string.IsNullOrWhiteSpace(welvoroConfig.Value.DataFolder)
                ? 0
                : WELVORO.Alpaca.AlpacaInstrumentCatalog.Read(welvoroConfig.Value.DataFolder).Count
        });
    }

    /// <summary>A symbol's properties in a market (cTrader when none is given); 400 without a symbol.</summary>
    private static IResult GetSymbolDetails(string? symbol, string? market, SymbolPropertiesDatabase db)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return Results.BadRequest(new ErrorResponse { Error = "A symbol is required." });
        var resolvedMarket = string.IsNullOrWhiteSpace(market) ? TradingVenueIds.CTrader : market.Trim();
        return Results.Ok(new SymbolDetailsResponse
        {
            Market = resolvedMarket,
            Symbol = symbol.Trim(),
            Exact = db.TryGetExactSymbolProperties(symbol.Trim(), resolvedMarket, out _),
            Properties = InstrumentManagerMapper.ToDto(db.GetSymbolProperties(symbol.Trim(), resolvedMarket))
        });
    }

    /// <summary>Every catalog instrument whose symbol is the given one, in any market; 400 without a symbol.</summary>
    private static IResult LookupInstrument(
        string? symbol,
        SymbolPropertiesDatabase db,
        InstrumentOverrideStore overrideStore,
        InstrumentGroupStore groupStore,
        InstrumentMappingStore mappingStore,
        IOptions<WelvoroConfiguration> welvoroConfig)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return Results.BadRequest(new ErrorResponse { Error = "A symbol is required." });
        var instruments = new InstrumentCatalogBuilder(db, overrideStore, groupStore, mappingStore)
            {
                DataFolder = welvoroConfig.Value.DataFolder
            }.BuildCatalog(null, null, symbol)
            .Where(instrument => string.Equals(instrument.Symbol, symbol.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        return Results.Ok(new InstrumentCatalogResponse { Instruments = instruments, Count = instruments.Count });
    }

    // ── Overrides and custom instruments ─────────────────────────────────

    /// <summary>Creates a custom instrument from its properties; 400 without a market and symbol or on a bad contract value, 409 when it exists.</summary>
    private static IResult CreateCustomInstrument(
        InstrumentPropertiesDto request,
        SymbolPropertiesDatabase db,
        InstrumentOverrideStore overrideStore,
        InstrumentGroupStore groupStore,
        InstrumentMappingStore mappingStore)
    {
        if (string.IsNullOrWhiteSpace(request.Market) || string.IsNullOrWhiteSpace(request.Symbol))
            return Results.BadRequest(new ErrorResponse { Error = "A market and a symbol are required." });
        return CreateCustom(request.Market.Trim(), request.Symbol.Trim(), request, string.Empty, string.Empty,
            db, overrideStore, groupStore, mappingStore);
    }

    /// <summary>Copies an instrument's resolved properties into a new custom instrument; 404 for an unknown source, 409 when the copy exists.</summary>
    private static IResult DuplicateInstrument(
        string market,
        string symbol,
        InstrumentRefDto target,
        SymbolPropertiesDatabase db,
        InstrumentOverrideStore overrideStore,
        InstrumentGroupStore groupStore,
        InstrumentMappingStore mappingStore)
    {
        if (string.IsNullOrWhiteSpace(target.Market) || string.IsNullOrWhiteSpace(target.Symbol))
            return Results.BadRequest(new ErrorResponse { Error = "The copy needs a market and a symbol." });
        if (!db.TryGetExactSymbolProperties(symbol, market, out var source))
            return Results.NotFound(new ErrorResponse { Error = $"Instrument {market}:{symbol} not found." });
        return CreateCustom(target.Market.Trim(), target.Symbol.Trim(), InstrumentManagerMapper.ToDto(source), market, symbol,
            db, overrideStore, groupStore, mappingStore);
    }

    private static IResult CreateCustom(
        string market,
        string symbol,
        InstrumentPropertiesDto props,
        string duplicatedFromMarket,
        string duplicatedFromSymbol,
        SymbolPropertiesDatabase db,
        InstrumentOverrideStore overrideStore,
        InstrumentGroupStore groupStore,
        InstrumentMappingStore mappingStore)
    {
        var row = BuildCustomOverride(market, symbol, props, duplicatedFromMarket, duplicatedFromSymbol);
        var contractError = InstrumentManagerMapper.ValidateContractValues(
            row,
            db.GetSymbolProperties(symbol, market),
            db.GetInstrumentOverrideBase(symbol, market));
        if (contractError != null)
            return Results.BadRequest(new ErrorResponse { Error = contractError });
        if (!overrideStore.TryCreateCustom(row))
            return Results.Conflict(new ErrorResponse { Error = $"Custom instrument {market}:{symbol} already exists." });
        db.Reload();
        return Results.Ok(new InstrumentCatalogBuilder(db, overrideStore, groupStore, mappingStore).BuildInstrument(market, symbol));
    }

    /// <summary>Removes a custom instrument; 404 when there is none.</summary>
    private static IResult DeleteCustomInstrument(string market, string symbol, SymbolPropertiesDatabase db, InstrumentOverrideStore overrideStore)
    {
        if (!overrideStore.Delete(market, symbol, true))
            return Results.NotFound(new ErrorResponse { Error = $"Custom instrument {market}:{symbol} not found." });
        db.Reload();
        return Results.Ok(new DeletedResponse($"{market}:{symbol}", true, "Custom instrument removed."));
    }

    /// <summary>
    /// Removes an instrument with its override: only a custom one can go (409 for one the symbol
    /// database ships, whose override is reset instead); 404 for an unknown one.
    /// </summary>
    private static IResult DeleteInstrumentRecord(string market, string symbol, SymbolPropertiesDatabase db, InstrumentOverrideStore overrideStore)
    {
        if (overrideStore.Delete(market, symbol, true))
        {
            overrideStore.Delete(market, symbol, false);
            db.Reload();
            return Results.Ok(new DeletedResponse($"{market}:{symbol}", true, "Instrument removed."));
        }

        return db.TryGetExactBaseSymbolProperties(symbol, market, out _)
            ? Results.Conflict(new ErrorResponse { Error = $"{market}:{symbol} ships with the symbol database; reset its override instead." })
            : Results.NotFound(new ErrorResponse { Error = $"Instrument {market}:{symbol} not found." });
    }

    /// <summary>Assigns a saved trading-hours definition (a blank id clears it); 404 for an unknown definition.</summary>
    private static IResult AssignTradingHours(
        string market,
        string symbol,
        AssignTradingHoursRequest request,
        TradingHoursResolutionService hoursService,
        TradingHoursDefinitionStore hoursStore,
        SymbolPropertiesDatabase db,
        InstrumentOverrideStore overrideStore,
        InstrumentGroupStore groupStore,
        InstrumentMappingStore mappingStore,
        LiveTradingService liveTrading)
    {
        var definitionId = string.IsNullOrWhiteSpace(request.DefinitionId) ? null : request.DefinitionId.Trim();
        if (definitionId != null && hoursStore.Load(definitionId) is null)
            return Results.NotFound(new ErrorResponse { Error = $"Trading hours definition '{definitionId}' not found." });

        bool Same(SymbolPropertiesOverride row) =>
            string.Equals(row.Market, market, StringComparison.OrdinalIgnoreCase) && string.Equals(row.Symbol, symbol, StringComparison.OrdinalIgnoreCase);
        // A custom instrument carries its hours in its own row; any other in its override.
        var row = (overrideStore.LoadCustomInstruments().FirstOrDefault(Same)
                   ?? overrideStore.LoadOverrides().FirstOrDefault(Same)
                   ?? new SymbolPropertiesOverride { Market = market, Symbol = symbol }) with { TradingHoursDefinitionId = definitionId };
        if (!row.IsCustom && InstrumentManagerMapper.IsEmpty(row))
            overrideStore.Delete(market, symbol, false);
        else
            overrideStore.Save(row);

        db.Reload();
        liveTrading.RefreshTradingHoursEnforcement();
        return Results.Ok(new InstrumentCatalogBuilder(db, overrideStore, groupStore, mappingStore)
        {
            DescribeTradingHours = hoursService.Describe
        }.BuildInstrument(market, symbol));
    }

    /// <summary>Stores how the instrument is traded at a broker; 400 when the broker is no known venue.</summary>
    private static IResult SaveBrokerMapping(
        string market,
        string symbol,
        BrokerInstrumentMappingDto mapping,
        SymbolPropertiesDatabase db,
        InstrumentOverrideStore overrideStore,
        InstrumentGroupStore groupStore,
        InstrumentMappingStore mappingStore)
    {
        if (!TradingVenueIds.TryNormalize(mapping.BrokerId, out var brokerId))
            return Results.BadRequest(new ErrorResponse { Error = $"Unknown broker '{mapping.BrokerId}'." });
        mappingStore.Save(mapping with { Market = market, Symbol = symbol, BrokerId = brokerId });
        return Results.Ok(new InstrumentCatalogBuilder(db, overrideStore, groupStore, mappingStore).BuildInstrument(market, symbol));
    }

    private static InstrumentOverrideHistoryEntryDto ToOverrideHistoryEntryDto(InstrumentOverrideHistoryEntry entry)
        => new()
        {
            TimestampUtc = entry.TimestampUtc,
            Action = entry.Action,
            IsCustom = entry.IsCustom,
            ChangedFields = entry.ChangedFields,
            Before = entry.Before,
            After = entry.After
        };

    // ── Groups ───────────────────────────────────────────────────────────

    private static IResult ListGroups(InstrumentGroupStore groupStore)
        => Results.Ok(new InstrumentGroupsResponse { Groups = groupStore.List() });

    private static IResult GetGroup(string id, InstrumentGroupStore groupStore)
        => groupStore.Get(id) is { } group
            ? Results.Ok(group)
            : Results.NotFound(new ErrorResponse { Error = $"Instrument group '{id}' not found." });

    /// <summary>Stores a new group; 400 for a blank id or name or a malformed member, 409 when the id is taken.</summary>
    private static IResult CreateGroup(InstrumentGroupDto group, InstrumentGroupStore groupStore)
    {
        if (string.IsNullOrWhiteSpace(group.Id))
            return Results.BadRequest(new ErrorResponse { Error = "A group id is required." });
        if (GroupError(group) is { } error)
            return Results.BadRequest(new ErrorResponse { Error = error });
        var stored = Normalize(group, group.Id.Trim());
        try
        {
            return groupStore.Save(stored, createOnly: true)
                ? Results.Created((string?)null, stored)
                : Results.Conflict(new ErrorResponse { Error = $"Instrument group '{stored.Id}' already exists." });
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }
    }

    /// <summary>Overwrites the group under the route's id; 409 when the body names another id.</summary>
    private static IResult ReplaceGroup(string id, InstrumentGroupDto group, InstrumentGroupStore groupStore)
    {
        if (!string.IsNullOrWhiteSpace(group.Id) && !string.Equals(group.Id.Trim(), id, StringComparison.Ordinal))
            return Results.Conflict(new ErrorResponse { Error = $"The body names group '{group.Id}', the route '{id}'." });
        if (GroupError(group) is { } error)
            return Results.BadRequest(new ErrorResponse { Error = error });
        try
        {
            groupStore.Save(Normalize(group, id));
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }

        return Results.Ok(new MessageResponse { Message = $"Instrument group '{id}' saved." });
    }

    private static IResult DeleteGroup(string id, InstrumentGroupStore groupStore)
        => groupStore.Delete(id)
            ? Results.Ok(new DeletedResponse(id, true, $"Instrument group '{id}' deleted."))
            : Results.NotFound(new ErrorResponse { Error = $"Instrument group '{id}' not found." });

    /// <summary>The group's members as CSV (symbol, market), one a line.</summary>
    private static IResult ExportGroup(string id, InstrumentGroupStore groupStore)
    {
        if (groupStore.Get(id) is not { } group)
            return Results.NotFound(new ErrorResponse { Error = $"Instrument group '{id}' not found." });
        var csv = new StringBuilder("symbol,market\n");
        foreach (var member in group.Members)
            csv.Append(member.Symbol).Append(',').Append(member.Market).Append('\n');
        return Results.Text(csv.ToString(), "text/csv");
    }

    /// <summary>Imports write to the data folder's group store, so they need a data folder.</summary>
    private static IResult GetImportAvailability(IOptions<WelvoroConfiguration> welvoroConfig)
        => Results.Ok(string.IsNullOrWhiteSpace(welvoroConfig.Value.DataFolder)
            ? new FeatureAvailability(false, "No data folder is configured.")
            : new FeatureAvailability(true, null));

    private static string? GroupError(InstrumentGroupDto group)
        => string.IsNullOrWhiteSpace(group.Name) ? "A group name is required."
            : group.Members.Any(IsInvalidInstrumentRef) ? "Every member needs a market and a symbol."
            : null;

    private static InstrumentGroupDto Normalize(InstrumentGroupDto group, string id)
        => group with
        {
            Id = id,
            Name = group.Name.Trim(),
            Description = string.IsNullOrWhiteSpace(group.Description) ? null : group.Description.Trim(),
            Members = group.Members.Select(member => new InstrumentRefDto { Market = member.Market.Trim(), Symbol = member.Symbol.Trim() }).ToList(),
            UpdatedAtUtc = DateTime.UtcNow
        };

    private static bool IsInvalidInstrumentRef(InstrumentRefDto? member)
        => member is null || string.IsNullOrWhiteSpace(member.Market) || string.IsNullOrWhiteSpace(member.Symbol);

    // ── Fundamentals ─────────────────────────────────────────────────────

    private static IResult GetFundamentalsAvailability(MassiveFundamentalsService fundamentals)
        => Results.Ok(ToFeature(fundamentals.GetAvailability()));

    private static FeatureAvailability ToFeature(FundamentalsAvailability availability)
        => new(availability.Available, availability.Available ? null : MassiveFundamentalsService.UnavailableReason);

    /// <summary>
    /// The cached fundamentals of the comma-separated symbols; the ones not cached yet are queued for
    /// the background fetch and listed as missing. 400 without a symbol.
    /// </summary>
    private static IResult GetFundamentalsAsync(string? symbols, MassiveFundamentalsService fundamentals)
    {
        var requested = (symbols ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(symbol => symbol.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (requested.Count == 0)
            return Results.BadRequest(new ErrorResponse { Error = "At least one symbol is required." });

        var availability = fundamentals.GetAvailability();
        var table = availability.Available
            ? fundamentals.Lookup(requested).Table
            : new Dictionary<string, EquityFundamentals>();
        var items = requested.Where(table.ContainsKey)
            .Select(symbol => new EquityFundamentalsDto(
                symbol,
                null,
                table[symbol].SharesOutstanding is decimal shares ? (long)shares : null,
                null,
                table[symbol].CreatedDateUtc,
                "massive"))
            .ToList();
        var missing = requested.Where(symbol => !table.ContainsKey(symbol)).ToList();
        var warnings = availability.Available ? [] : new List<string> { MassiveFundamentalsService.UnavailableReason };
        return Results.Ok(new EquityFundamentalsResponse(ToFeature(availability), items, requested, missing, warnings, requested.Count, items.Count));
    }

    // ── Trading hours ────────────────────────────────────────────────────

    private static IResult ListTradingHoursDefinitions(TradingHoursDefinitionStore hoursStore)
        => Results.Ok(hoursStore.List().Select(InstrumentManagerMapper.ToDto).ToList());

    private static IResult GetTradingHoursDefinition(string id, TradingHoursDefinitionStore hoursStore)
        => hoursStore.Load(id) is { } definition
            ? Results.Ok(InstrumentManagerMapper.ToDto(definition))
            : Results.NotFound(new ErrorResponse { Error = $"Trading hours definition '{id}' not found." });

    /// <summary>Stores a definition under the route's id; 400 when the body names another id or the time zone is unknown.</summary>
    private static IResult SaveTradingHoursDefinition(
        string id,
        TradingHoursDefinitionDto definition,
        TradingHoursDefinitionStore hoursStore,
        LiveTradingService liveTrading)
    {
        if (!string.IsNullOrWhiteSpace(definition.Id) && !string.Equals(definition.Id.Trim(), id, StringComparison.Ordinal))
            return Results.BadRequest(new ErrorResponse { Error = $"The body names definition '{definition.Id}', the route '{id}'." });
        var model = InstrumentManagerMapper.FromDto(definition with { Id = id });
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(model.TimeZone, out _))
            return Results.BadRequest(new ErrorResponse { Error = $"Unknown time zone '{model.TimeZone}'." });
        try
        {
            hoursStore.Save(model);
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new ErrorResponse { Error = ex.Message });
        }

        liveTrading.RefreshTradingHoursEnforcement();
        return Results.Ok(new MessageResponse { Message = $"Trading hours definition '{id}' saved." });
    }

    private static IResult DeleteTradingHoursDefinition(string id, TradingHoursDefinitionStore hoursStore, LiveTradingService liveTrading)
    {
        if (!hoursStore.Delete(id))
            return Results.NotFound(new ErrorResponse { Error = $"Trading hours definition '{id}' not found." });
        liveTrading.RefreshTradingHoursEnforcement();
        return Results.Ok(new DeletedResponse(id, true, $"Trading hours definition '{id}' deleted."));
    }
}
