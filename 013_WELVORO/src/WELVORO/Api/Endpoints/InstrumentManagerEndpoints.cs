/*
 * Registers the HTTP routes for the instrument catalog. They cover listing and looking up
 * instruments, per-instrument overrides and custom instruments, instrument groups, fundamentals
 * and trading-hours definitions. Route templates, endpoint names and tags all come from Messages
 * accessors. Each handler gets its stores and services through parameter injection. Handlers that
 * change overrides write to the store, then reload the SymbolPropertiesDatabase and refresh live
 * trading-hours enforcement, and only then rebuild the reply through InstrumentCatalogBuilder, so
 * the reply shows the stored change.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Fundamentals;
using WELVORO.Api.Services.Instruments;
using WELVORO.Core.Configuration;
using WELVORO.Core.Services;
using WalkForwardAudit;
using Messages = Localization.Messages;
namespace WELVORO.Api.Endpoints;
public static partial class InstrumentManagerEndpoints
{
/// <summary>
/// Extension method meant to be called while the app is being configured. Several templates are
/// shared across verbs: DtZ serves PUT and DELETE, DUE serves GET and POST, DUf serves GET, PUT,
/// PATCH and DELETE, and DUO serves GET, PUT and DELETE. Changing one of those Messages values
/// therefore moves every verb bound to it.
/// </summary>
public static void MapInstrumentManagerEndpoints(this WebApplication app)
{
// A null app fails here, before any route is registered.
ArgumentNullException.ThrowIfNull(app);
// ── Catalog ──────────────────────────────────────────────────────────
app.MapGet(Messages.DtW(), GetCatalog);
app.MapGet(Messages.Dtw(), GetCatalogStatus);
app.MapGet(Messages.DtX(), GetInstrumentCatalogAsync);
// Unlike the catalog routes around it, this route also declares a name, a tag and its 200/400
// response types for API metadata.
app.MapGet(Messages.Dtx(), GetSymbolDetails)
.WithName(Messages.DtY())
.WithTags(Messages.bMT())
.Produces<SymbolDetailsResponse>(200)
.Produces<ErrorResponse>(400);
app.MapGet(Messages.Dty(), GetInstrumentAsync);
// ── Overrides and custom instruments ─────────────────────────────────
app.MapPut(Messages.DtZ(), ApplyInstrumentOverride);
// ResetOverride is bound to two DELETE templates, DtZ and Dtz, so both routes run the same reset
// logic.
app.MapDelete(Messages.DtZ(), ResetOverride);
app.MapDelete(Messages.Dtz(), ResetOverride);
app.MapPost(Messages.DUA(), CreateCustomInstrument);
app.MapPost(Messages.DUa(), DuplicateInstrument);
app.MapDelete(Messages.DUB(), DeleteCustomInstrument);
app.MapDelete(Messages.DUb(), DeleteInstrumentRecord);
app.MapGet(Messages.DUC(), LookupInstrument);
app.MapGet(Messages.DUc(), GetOverrideHistory);
app.MapPut(Messages.DUD(), AssignTradingHours);
app.MapPut(Messages.DUd(), SaveBrokerMapping);
// ── Groups ───────────────────────────────────────────────────────────
app.MapGet(Messages.DUE(), ListGroups)
.WithName(Messages.DUe())
.WithTags(Messages.DUF())
.Produces<InstrumentGroupsResponse>(200);
app.MapGet(Messages.DUf(), GetGroup)
.WithName(Messages.DUG())
.WithTags(Messages.DUF())
.Produces<InstrumentGroupDto>(200)
.Produces<ErrorResponse>(404);
// Group creation declares 201 on success, 400 for bad input and 409 for a conflict, and accepts an
// InstrumentGroupDto body of the content type from Messages.BZe().
app.MapPost(Messages.DUE(), CreateGroup)
.WithName(Messages.DUg())
.WithTags(Messages.DUF())
.Accepts<InstrumentGroupDto>(Messages.BZe())
.Produces<InstrumentGroupDto>(201)
.Produces<ErrorResponse>(400)
.Produces<ErrorResponse>(409);
app.MapPut(Messages.DUf(), ReplaceGroup)
.WithName(Messages.DUH())
.WithTags(Messages.DUF())
.Accepts<InstrumentGroupDto>(Messages.BZe())
.Produces<MessageResponse>(200)
.Produces<ErrorResponse>(400)
.Produces<ErrorResponse>(409);
app.MapPatch(Messages.DUf(), EditInstrumentGroup)
.WithName(Messages.DUh())
.WithTags(Messages.DUF())
.Produces<InstrumentGroupDto>(200)
.Produces<ErrorResponse>(400)
.Produces<ErrorResponse>(404);
app.MapDelete(Messages.DUf(), DeleteGroup)
.WithName(Messages.DUI())
.WithTags(Messages.DUF())
.Produces<DeletedResponse>(200)
.Produces<ErrorResponse>(404);
// The declared 400 and 409 responses match the exceptions that ImportGroupsAsync converts.
app.MapPost(Messages.DUi(), ImportGroupsAsync)
.WithName(Messages.DUJ())
.WithTags(Messages.DUF())
.Accepts<InstrumentGroupImportRequest>(Messages.BZe())
.Produces<InstrumentGroupImportResponse>(200)
.Produces<ErrorResponse>(400)
.Produces<ErrorResponse>(409);
app.MapGet(Messages.DUj(), ExportGroup)
.WithName(Messages.DUK())
.WithTags(Messages.DUF())
.Produces<string>(200, Messages.DtL())
.Produces<ErrorResponse>(404);
app.MapGet(Messages.DUk(), GetImportAvailability)
.WithName(Messages.DUL())
.WithTags(Messages.DUF())
.Produces<FeatureAvailability>(200);
// ── Fundamentals ─────────────────────────────────────────────────────
app.MapGet(Messages.DUl(), GetFundamentalsAvailability)
.WithName(Messages.DUM())
.WithTags(Messages.Chj())
.Produces<FeatureAvailability>(200);
app.MapGet(Messages.DUm(), GetFundamentalsAsync)
.WithName(Messages.DUN())
.WithTags(Messages.Chj())
.Produces<EquityFundamentalsResponse>(200)
.Produces<ErrorResponse>(400);
// ── Trading hours ────────────────────────────────────────────────────
app.MapGet(Messages.DUn(), ListTradingHoursDefinitions);
app.MapGet(Messages.DUO(), GetTradingHoursDefinition);
app.MapPut(Messages.DUO(), SaveTradingHoursDefinition);
app.MapDelete(Messages.DUO(), DeleteTradingHoursDefinition);
// Local static function, so it is reachable only through the two DELETE mappings above. The order
// of steps matters. The stored override is deleted first (third argument false), then the database
// reloads so it drops the override, and enforcement refreshes only after that reload. The reply is
// the instrument rebuilt with trading hours described.
static IResult ResetOverride(
string market,
string symbol,
TradingHoursResolutionService hoursService,
SymbolPropertiesDatabase db,
InstrumentOverrideStore overrideStore,
InstrumentGroupStore groupStore,
InstrumentMappingStore mappingStore,
LiveTradingService liveTrading)
{
overrideStore.Delete(market, symbol, false);
db.Reload();
liveTrading.RefreshTradingHoursEnforcement();
return Results.Ok(new InstrumentCatalogBuilder(
db,
overrideStore,
groupStore,
mappingStore)
{
DescribeTradingHours = hoursService.Describe
}.BuildInstrument(market, symbol));
}
}
/// <summary>
/// When market or broker equals Messages.Cp(), ignoring case, CatalogLoader is tried first and its
/// result is returned as is. A null result falls through to the local builder. This builder gets
/// DataFolder but no DescribeTradingHours, and all four filters may be null.
/// </summary>
private static async Task<IResult> GetInstrumentCatalogAsync(
string? market,
string? broker,
string? search,
string? group,
SymbolPropertiesDatabase db,
InstrumentOverrideStore overrideStore,
InstrumentGroupStore groupStore,
InstrumentMappingStore mappingStore,
IOptions<WelvoroConfiguration> welvoroConfig,
IServiceProvider serviceProvider,
CancellationToken ct)
{
if (string.Equals(market, Messages.Cp(), StringComparison.OrdinalIgnoreCase)
|| string.Equals(broker, Messages.Cp(), StringComparison.OrdinalIgnoreCase))
{
var loaded = await CatalogLoader.TryLoadAsync(welvoroConfig.Value, serviceProvider, ct);
if (loaded != null)
{
return loaded;
}
}
var instruments = new InstrumentCatalogBuilder(
db,
overrideStore,
groupStore,
mappingStore)
{
DataFolder = welvoroConfig.Value.DataFolder
}.BuildCatalog(market, broker, search, group);
// Count is taken from the list just built, so it always equals the number of instruments returned.
return Results.Ok(new InstrumentCatalogResponse
{
Instruments = instruments,
Count = instruments.Count
});
}
/// <summary>
/// The loader shortcut here checks only market, not broker. The fallback builder sets both
/// DescribeTradingHours and DataFolder.
/// </summary>
private static async Task<IResult> GetInstrumentAsync(
string market,
string symbol,
TradingHoursResolutionService hoursService,
SymbolPropertiesDatabase db,
InstrumentOverrideStore overrideStore,
InstrumentGroupStore groupStore,
InstrumentMappingStore mappingStore,
IOptions<WelvoroConfiguration> welvoroConfig,
IServiceProvider serviceProvider,
CancellationToken ct)
{
if (string.Equals(market, Messages.Cp(), StringComparison.OrdinalIgnoreCase))
{
var loaded = await CatalogLoader.TryLoadAsync(welvoroConfig.Value, serviceProvider, ct);
if (loaded != null)
{
return loaded;
}
}
return Results.Ok(new InstrumentCatalogBuilder(
db,
overrideStore,
groupStore,
mappingStore)
{
DescribeTradingHours = hoursService.Describe,
DataFolder = welvoroConfig.Value.DataFolder
}.BuildInstrument(market, symbol));
}
/// <summary>
/// Checks run in a fixed order and the first failure returns 400. A null body comes first, then the
/// roll fields (with an error code), then the contract values. The contract values are compared
/// against both the current symbol properties and the override base, so they are validated before
/// anything is stored.
/// </summary>
private static IResult ApplyInstrumentOverride(
string market,
string symbol,
InstrumentOverrideRequest request,
TradingHoursResolutionService hoursService,
SymbolPropertiesDatabase db,
InstrumentOverrideStore overrideStore,
InstrumentGroupStore groupStore,
InstrumentMappingStore mappingStore,
LiveTradingService liveTrading)
{
if (request == null)
{
return Results.BadRequest(new ErrorResponse { Error = Messages.ecH() });
}
var rollError = InstrumentManagerMapper.ValidateRollFields(request);
if (rollError != null)
{
return Results.BadRequest(new ErrorResponse { Error = rollError, ErrorCode = Messages.ech() });
}
var overrideRow = InstrumentManagerMapper.ToOverride(request, market, symbol);
var contractError = InstrumentManagerMapper.ValidateContractValues(
overrideRow,
db.GetSymbolProperties(symbol, market),
db.GetInstrumentOverrideBase(symbol, market));
if (contractError != null)
{
return Results.BadRequest(new ErrorResponse { Error = contractError });
}
// Roll settings already stored for the instrument are carried over.
var existing = overrideStore.LoadOverrides().FirstOrDefault(o =>
string.Equals(o.Market, market, StringComparison.OrdinalIgnoreCase)
&& string.Equals(o.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
// The carry-over applies when either RollTradingDate or RollOffset is set on the stored row. In
// that case all three roll fields are replaced, RollContractMonth included even if it is null. For
// example, a stored RollOffset with no RollTradingDate still replaces any roll values sent in the
// request.
if (existing is not null && (existing.RollTradingDate.HasValue || existing.RollOffset.HasValue))
{
overrideRow = overrideRow with
{
RollTradingDate = existing.RollTradingDate,
RollOffset = existing.RollOffset,
RollContractMonth = existing.RollContractMonth
};
}
// An override with nothing left in it is deleted rather than saved as an empty row.
if (InstrumentManagerMapper.IsEmpty(overrideRow))
{
overrideStore.Delete(market, symbol, false);
}
else
{
overrideStore.Save(overrideRow);
}
// The reload must come after the write so that BuildInstrument reads the new values.
db.Reload();
liveTrading.RefreshTradingHoursEnforcement();
return Results.Ok(new InstrumentCatalogBuilder(
db,
overrideStore,
groupStore,
mappingStore)
{
DescribeTradingHours = hoursService.Describe
}.BuildInstrument(market, symbol));
}
private static IResult GetOverrideHistory(
string market,
string symbol,
int? limit,
InstrumentOverrideStore overrideStore)
{
// The limit must be between 1 and 1000 inclusive, so 0 or 1001 returns 400. An omitted limit falls
// back to 200 entries.
if (limit is int requested && (requested < 1 || requested > 1000))
{
return Results.BadRequest(new ErrorResponse { Error = Messages.ecm(), ErrorCode = Messages.ecN() });
}
var entries = overrideStore.LoadHistory(market, symbol, limit ?? 200)
.Select(ToOverrideHistoryEntryDto)
.ToList();
return Results.Ok(new InstrumentOverrideHistoryResponse
{
Market = market,
Symbol = symbol,
Entries = entries
});
}
private static IResult EditInstrumentGroup(
string id,
InstrumentGroupEdit edit,
InstrumentGroupStore groupStore)
{
// A null Name leaves the name unchanged. Only an empty or whitespace-only name is rejected.
if (edit.Name != null && string.IsNullOrWhiteSpace(edit.Name))
{
return Results.BadRequest(new ErrorResponse { Error = Messages.ecR() });
}
// Null member lists skip this check. Any invalid reference in either list rejects the whole edit
// before the store is touched.
if ((edit.AddMembers?.Any(IsInvalidInstrumentRef) ?? false)
|| (edit.RemoveMembers?.Any(IsInvalidInstrumentRef) ?? false))
{
return Results.BadRequest(new ErrorResponse { Error = Messages.ecr() });
}
var group = groupStore.Edit(id, edit);
// A null result from Edit means no group has that id. The 404 message is built by concatenating
// the id between two Messages strings.
return group != null
? Results.Ok(group)
: Results.NotFound(new ErrorResponse { Error = Messages.BZB() + id + Messages.DUP() });
}
private static async Task<IResult> ImportGroupsAsync(
InstrumentGroupImportRequest request,
InstrumentGroupImportService importService,
CancellationToken ct)
{
// The two group conflicts both map to 409 but carry different error codes. ArgumentException maps
// to 400. Any other exception propagates unchanged.
try
{
return Results.Ok(await importService.ImportAsync(request, ct));
}
catch (InstrumentGroupExistsException ex)
{
return Results.Json(new ErrorResponse { Error = ex.Message, ErrorCode = Messages.ecp() }, statusCode: 409);
}
catch (InstrumentGroupDeletedDuringImportException ex)
{
return Results.Json(new ErrorResponse { Error = ex.Message, ErrorCode = Messages.FDi() }, statusCode: 409);
}
catch (ArgumentException ex)
{
return Results.BadRequest(new ErrorResponse { Error = ex.Message, ErrorCode = Messages.FDJ() });
}
}
/// <summary>
/// Builds a custom override by first mapping the DTO to a model, then copying its fields. IsCustom
/// is always true. A blank or whitespace source market or symbol becomes null, so "  " is stored as
/// no source rather than as spaces.
/// </summary>
private static WELVORO.Core.Models.SymbolPropertiesOverride BuildCustomOverride(
string market,
string symbol,
InstrumentPropertiesDto props,
string duplicatedFromMarket,
string duplicatedFromSymbol)
{
var model = InstrumentManagerMapper.FromDto(props, market, symbol);
return new WELVORO.Core.Models.SymbolPropertiesOverride
{
Market = market,
Symbol = symbol,
IsCustom = true,
SourceMarket = string.IsNullOrWhiteSpace(duplicatedFromMarket) ? null : duplicatedFromMarket,
SourceSymbol = string.IsNullOrWhiteSpace(duplicatedFromSymbol) ? null : duplicatedFromSymbol,
SecurityType = model.SecurityType,
Description = model.Description,
QuoteCurrency = model.QuoteCurrency,
ContractMultiplier = model.ContractMultiplier,
MinimumPriceVariation = model.MinimumPriceVariation,
LotSize = model.LotSize,
PipPosition = model.PipPosition,
Digits = model.Digits,
MinVolume = model.MinVolume,
VolumeStepLots = model.VolumeStepLots,
MaxVolume = model.MaxVolume,
StepVolume = model.StepVolume,
TypicalSpread = model.TypicalSpread,
MarketOpenUtc = model.MarketOpenUtc,
MarketCloseUtc = model.MarketCloseUtc,
TradingDays = model.TradingDays,
TradingHoursDefinitionId = model.TradingHoursDefinitionId,
Exchange = model.Exchange,
RootSymbol = model.RootSymbol,
ContractMonth = model.ContractMonth,
ExpirationDate = model.ExpirationDate,
TickValue = model.TickValue,
InitialMarginPerContract = model.InitialMarginPerContract,
MaintenanceMarginPerContract = model.MaintenanceMarginPerContract,
SettlementMethod = model.SettlementMethod
};
}
}
