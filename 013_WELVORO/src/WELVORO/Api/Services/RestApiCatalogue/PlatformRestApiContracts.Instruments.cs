/*
 * Registers the REST contracts for instruments, instrument groups, feature availability and
 * trading-hours definitions. Each entry pairs a route and HTTP verb with a response model,
 * optional query parameters, an optional request body type and extra status codes.
 * InstrumentContracts is a private iterator, so only other members of the partial
 * PlatformRestApiContracts class can read these entries. Nothing here checks for duplicate routes
 * or orders them, so adding a route only needs another yield line.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.RestApiCatalogue;

public static partial class PlatformRestApiContracts
{
    /// <summary>
    /// As an iterator, the body runs again each time the sequence is enumerated, so the Contract
    /// calls are repeated on every pass.
    /// </summary>
    private static IEnumerable<RestApiContractDefinition> InstrumentContracts()
    {
        yield return Contract<InstrumentBrokersResponse>("/api/instruments/brokers", null, null, null);
        yield return Contract<InstrumentFeedsResponse>("/api/instruments/feeds", null, null, null);
        yield return Contract<InstrumentCatalogResponse>("/api/instruments/catalog", new[] { Query("query", typeof(string), false, null, null), Query("brokerId", typeof(string), false, null, null), Query("groupId", typeof(string), false, null, null), Query("status", typeof(string), false, null, null) }, null, null);
        // The same {instrumentId} template is reused by several verbs and suffixes below, and each
        // verb-and-path pair is its own entry.
        yield return Contract<InstrumentDto>("/api/instruments/{instrumentId}", null, null, null);
        yield return Contract<InstrumentDto>("PUT", "/api/instruments/{instrumentId}/override", typeof(InstrumentOverrideRequest), null, new[] { 400 }, null);
        // The singular "/override" route here and the plural "/overrides" route further down are
        // different endpoints with different response models.
        yield return Contract<InstrumentDto>("DELETE", "/api/instruments/{instrumentId}/override", null, null, null, null);
        yield return Contract<InstrumentDto>("DELETE", "/api/instruments/{instrumentId}/brokers/{brokerId}", null, null, null, null);
        yield return Contract<InstrumentDto>("POST", "/api/instruments/custom", typeof(CustomInstrumentRequest), null, new[] { 400, 409 }, null);
        yield return Contract<InstrumentDto>("POST", "/api/instruments/{instrumentId}/duplicate", typeof(DuplicateInstrumentRequest), null, new[] { 400, 404, 409 }, null);
        yield return Contract<DeletedResponse>("DELETE", "/api/instruments/{instrumentId}", null, null, new[] { 404, 409 }, null);
        yield return Contract<DeletedResponse>("DELETE", "/api/instruments/{instrumentId}/overrides", null, null, new[] { 404 }, null);
        // The weeks query is a nullable int with a default of 7, so the resolved window is seven
        // weeks when the caller omits it.
        yield return Contract<TradingHoursResolvedResponse>("/api/instruments/{instrumentId}/trading-hours/resolved", new[] { Query("requestedDate", typeof(string), false, null, "ISO local date (defaults to today)."), Query("weeks", typeof(int?), false, 7, null) }, new[] { 400, 422 }, null);
        // limit falls back to 200 when it is not supplied.
        yield return Contract<InstrumentOverrideHistoryResponse>("/api/instruments/{instrumentId}/override/history", new[] { Query("limit", typeof(int?), false, 200, null) }, new[] { 400 }, null);
        // A PUT on the same path as the resolved trading-hours GET above assigns trading hours and
        // returns the updated instrument instead of the resolved schedule.
        yield return Contract<InstrumentDto>("PUT", "/api/instruments/{instrumentId}/trading-hours/resolved", typeof(AssignTradingHoursRequest), null, null, null);
        yield return Contract<InstrumentDto>("PUT", "/api/instruments/{instrumentId}/brokers", typeof(BrokerInstrumentMappingDto), null, new[] { 400 }, null);
        yield return Contract<InstrumentGroupsResponse>("/api/instruments/groups", null, null, null);
        yield return Contract<InstrumentGroupDto>("/api/instruments/groups/{groupId}", null, new[] { 404 }, null);
        // Built directly instead of through Contract so it can declare a 201 response carrying
        // InstrumentGroupDto, together with 400 and 409.
        yield return new RestApiContractDefinition("POST", "/api/instruments/groups", true, false, new RestApiBodyContract(typeof(InstrumentGroupDto), true, null, false), null, new[] { Response(201, new[] { typeof(InstrumentGroupDto) }), Response(400), Response(409) }, null);
        // The mode query is built with RestApiQueryContract directly because it needs a sixth
        // argument, "assign", which the Query helper calls in this file never pass.
        yield return Contract<MessageResponse>("PUT", "/api/instruments/groups/{groupId}/assign", typeof(InstrumentGroupDto), new[] { new RestApiQueryContract("mode", typeof(string), false, null, "assign or replace", "assign") }, new[] { 400, 409 }, null);
        yield return Contract<InstrumentGroupDto>("PATCH", "/api/instruments/groups/{groupId}", typeof(InstrumentGroupEdit), null, new[] { 400, 404 }, null);
        yield return Contract<DeletedResponse>("DELETE", "/api/instruments/groups/{groupId}", null, null, new[] { 404 }, null);
        yield return Contract<InstrumentGroupImportResponse>("POST", "/api/instruments/groups/{groupId}/import", typeof(InstrumentGroupImportRequest), null, new[] { 400, 409 }, null);
        // Declared explicitly so that the 200 response is a string with the text/csv content type
        // instead of a model type. 404 is also listed.
        yield return new RestApiContractDefinition("GET", "/api/instruments/export", true, true, null, null, new[] { new RestApiResponseContract(200, new[] { typeof(string) }, new[] { "text/csv" }, null, null), Response(404) }, null);
        yield return Contract<FeatureAvailability>("/api/features/availability", null, null, null);
        // Both this route and the one above return FeatureAvailability. Only this one sits under
        // /api/instruments.
        yield return Contract<FeatureAvailability>("/api/instruments/features", null, null, null);
        yield return Contract<EquityFundamentalsResponse>("/api/instruments/{instrumentId}/fundamentals", new[] { Query("re", typeof(string), false, null, "Set to s to force refresh.") }, new[] { 400 }, null);
        yield return Contract<TradingHoursDefinitionsResponse>("/api/trading-hours/definitions", null, null, null);
        yield return Contract<TradingHoursDefinitionDto>("/api/trading-hours/definitions/{definitionId}", null, new[] { 404 }, null);
        // The PUT goes to the collection path with no {definitionId}, so the body decides which
        // definition is written.
        yield return Contract<MessageResponse>("PUT", "/api/trading-hours/definitions", typeof(TradingHoursDefinitionDto), null, new[] { 400 }, null);
        yield return Contract<DeletedResponse>("DELETE", "/api/trading-hours/definitions/{definitionId}", null, null, new[] { 404 }, null);
    }
}
