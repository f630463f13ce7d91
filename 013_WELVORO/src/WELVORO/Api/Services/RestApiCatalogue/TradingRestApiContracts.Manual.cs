/*
 * Lists the REST contracts for manual forward configurations, sessions, playback, orders, bars,
 * indicators, market depth, events, participant changes, histories, decisions, drawings and
 * previews as a lazy sequence of RestApiContractDefinition values. Most entries come from the
 * partial class's Get, Put, Post and Delete helpers, each with a Responses set of JSON bodies
 * keyed by status. Where a route needs Parameters or a different Body, a `with` copy replaces just
 * that property. The events and stream routes are built with the RestApiContractDefinition
 * constructor directly.
 */
using WELVORO.Api.Models;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Services.RestApiCatalogue;

public static partial class TradingRestApiContracts
{
    /// <summary>
    /// An iterator: contracts are created only on enumeration, anew each time, in the order of the
    /// yield statements.
    /// </summary>
    private static IEnumerable<RestApiContractDefinition> EnumerateSessionContracts()
    {
        yield return Get(TradingApiRoutes.ManualForwardConfigurations, Responses(Json<ManualForwardConfigurationSummary[]>(200)));
        // Both suffixes are appended to the same base route, giving two GET routes with identical
        // responses, each returning a ManualForwardConfigurationDocument.
        foreach (var suffix in new[] { TradingApiRoutes.ManualForwardConfigurationNameSuffix, TradingApiRoutes.ManualForwardConfigurationIdSuffix })
        {
            yield return Get(TradingApiRoutes.ManualForwardConfigurations + suffix, Responses(
                Json<ManualForwardConfigurationDocument>(200),
                (400, typeof(ErrorResponse)),
                (404, typeof(ErrorResponse))));
        }
        // The configuration document is both the PUT body and its 200 response; the
        // native-configurations POST below takes and returns the same type.
        yield return Put<ManualForwardConfigurationDocument>(TradingApiRoutes.ManualForwardConfiguration, Responses(Json<ManualForwardConfigurationDocument>(200), (400, typeof(ErrorResponse))));
        yield return Post<ManualForwardConfigurationDocument>(TradingApiRoutes.NativeConfigurations, Responses(Json<ManualForwardConfigurationDocument>(200), (400, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.NativeConfiguration, Responses(Json<ManualForwardConfigurationDocument>(200), (400, typeof(ErrorResponse)), (404, typeof(ErrorResponse))));
        // Starting a configuration answers 202 with ManualForwardSessionStartResponse, the same
        // body as the sessions POST and the history restart further down.
        yield return Post(TradingApiRoutes.ManualForwardConfigurationStart, Responses(
            Json<ManualForwardSessionStartResponse>(202),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Delete(TradingApiRoutes.ManualForwardConfiguration, Responses(Json<DeletedResponse>(200), (400, typeof(ErrorResponse)), (404, typeof(ErrorResponse))));

        yield return Post<ManualForwardSessionStartRequest>(TradingApiRoutes.ManualForwardSessions, Responses(
            Json<ManualForwardSessionStartResponse>(202),
            (400, typeof(ErrorResponse))));
        // The session list returns an array of ManualForwardSessionStatusResponse. The
        // single-session GET, playback and stop each return one of that type.
        yield return Get(TradingApiRoutes.ManualForwardSessions, Responses(Json<ManualForwardSessionStatusResponse[]>(200)));
        yield return Get(TradingApiRoutes.ManualForwardSession, Responses(
            Json<ManualForwardSessionStatusResponse>(200),
            (404, typeof(ErrorResponse))));
        yield return Post<ManualForwardPlaybackCommand>(TradingApiRoutes.ManualForwardPlayback, Responses(
            Json<ManualForwardSessionStatusResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Post<ManualForwardOrderActionRequest>(TradingApiRoutes.ManualForwardOrder, Responses(
            Json<ManualForwardOrderActionResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.ManualForwardSnapshot, Responses(
            Json<ManualForwardSnapshotResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.ManualForwardResults, Responses(
            Json<ManualForwardResultsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        // The `with` copy adds three query parameters: Source is passed null, After is given only
        // its name through a shorter Query overload, and Limit is passed 800.
        yield return Get(TradingApiRoutes.ManualForwardChartBars, Responses(
            Json<ManualForwardBarsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse)))) with
            {
                Parameters = new[]
                {
                    Query<string>(TradingApiParameterNames.Source, null, null),
                    Query<DateTime>(TradingApiParameterNames.After),
                    Query<int>(TradingApiParameterNames.Limit, 800)
                }
            };
        yield return Post<ManualForwardIndicatorsRequest>(TradingApiRoutes.ManualForwardIndicators, Responses(
            Json<ManualForwardIndicatorsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.ManualForwardScreenerSnapshot, Responses(
            Json<ManualForwardScreenerSnapshot>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        // Same parameters as the chart-bars route except Source, with the same response type.
        yield return Get(TradingApiRoutes.ManualForwardBars, Responses(
            Json<ManualForwardBarsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse)))) with
            {
                Parameters = new[]
                {
                    Query<DateTime>(TradingApiParameterNames.After),
                    Query<int>(TradingApiParameterNames.Limit, 800)
                }
            };
        yield return Post(TradingApiRoutes.ManualForwardSessionStop, Responses(
            Json<ManualForwardSessionStatusResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        // Deleting a session, a configuration or a history each returns DeletedResponse on 200.
        yield return Delete(TradingApiRoutes.ManualForwardSession, Responses(
            Json<DeletedResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        // The market-depth snapshot route has a POST taking a ManualForwardMarketDepthRequest and
        // a GET, and they declare different 200 types.
        yield return Post<ManualForwardMarketDepthRequest>(TradingApiRoutes.ManualForwardMarketDepthSnapshot, Responses(
            Json<ManualForwardMarketDepthResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.ManualForwardMarketDepthSnapshot, Responses(
            Json<ManualForwardMarketDepthSnapshotResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        // Built with the constructor instead of Get, so no Responses set is given. The arguments
        // after the route are true, false and null, then the parameter list, then null twice.
        // AfterSequence is passed 0L and Limit 500.
        yield return new RestApiContractDefinition(
            HttpMethods.Get,
            TradingApiRoutes.ManualForwardEvents,
            true,
            false,
            null,
            new[]
            {
                Query<long>(TradingApiParameterNames.AfterSequence, 0L, TradingApiParameterDescriptions.ManualForwardEventAfter),
                Query<int>(TradingApiParameterNames.Limit, 500, TradingApiParameterDescriptions.ManualForwardEventLimit)
            },
            null,
            null);
        // Same constructor shape as the events route above, with one Replay flag passed false.
        yield return new RestApiContractDefinition(
            HttpMethods.Get,
            TradingApiRoutes.ManualForwardStream,
            true,
            false,
            null,
            new[]
            {
                Query<bool>(TradingApiParameterNames.Replay, false, TradingApiParameterDescriptions.ManualForwardStreamReplay)
            },
            null,
            null);
        // Rename is the only entry in this method that declares 409 besides 400 and 404.
        yield return Post<ManualForwardConfigurationRenameRequest>(TradingApiRoutes.ManualForwardConfigurationRename, Responses(Json<ManualForwardConfigurationDocument>(200), (400, typeof(ErrorResponse)), (404, typeof(ErrorResponse)), (409, typeof(ErrorResponse))));
        yield return Post<ManualForwardStrategyRequest>(TradingApiRoutes.ManualForwardStrategy, Responses(
            Json<ManualForwardParticipantChangeResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        // The Delete copy carries an Operation query parameter passed
        // TradingApiParameterValues.Participants.
        yield return Delete(TradingApiRoutes.ManualForwardParticipantChange, Responses(
            Json<ManualForwardParticipantChangeResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse)))) with
            {
                Parameters = new[]
                {
                    Query<string>(TradingApiParameterNames.Operation, TradingApiParameterValues.Participants, TradingApiParameterDescriptions.ManualForwardParticipantOperation)
                }
            };
        // Histories can be listed, read, deleted and restarted; the restart answers 202 with the
        // same start response as new sessions.
        yield return Get(TradingApiRoutes.ManualForwardHistories, Responses(Json<ManualForwardHistorySummary[]>(200)));
        yield return Get(TradingApiRoutes.ManualForwardHistory, Responses(
            Json<ManualForwardHistoryRecord>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Delete(TradingApiRoutes.ManualForwardHistory, Responses(
            Json<DeletedResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Post(TradingApiRoutes.ManualForwardHistoryRestart, Responses(
            Json<ManualForwardSessionStartResponse>(202),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.ManualForwardDecisions, Responses(
            Json<ManualForwardDecisionsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        // Decisions and drawings each pair a GET and a PUT on one route, with the PUT returning
        // the same response type as the GET.
        yield return Put<ManualForwardDecisionRequest>(TradingApiRoutes.ManualForwardDecisions, Responses(
            Json<ManualForwardDecisionsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.ManualForwardDrawings, Responses(
            Json<ManualForwardDrawingsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        yield return Put<ManualForwardDrawingsRequest>(TradingApiRoutes.ManualForwardDrawings, Responses(
            Json<ManualForwardDrawingsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        // The body is replaced with one built from the same request type and false, null, false,
        // the same arguments used for the Alpaca account check.
        yield return Post<ManualForwardDeclaredIndicatorsRequest>(TradingApiRoutes.ManualForwardDeclaredIndicators, Responses(
            Json<ManualForwardIndicatorsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse)))) with
            {
                Body = new RestApiBodyContract(typeof(ManualForwardDeclaredIndicatorsRequest), false, null, false)
            };
        // Provider and Symbol are built with the constructor and required-style descriptions.
        // Timeframe, Market and Cursor are passed null, Interval is passed
        // TradingApiParameterValues.OneMinute, and Limit is passed 300.
        yield return Get(TradingApiRoutes.ManualForwardPreviewBars, Responses(
            Json<ManualForwardPreviewBarsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse)))) with
            {
                Parameters = new[]
                {
                    new RestApiQueryContract(TradingApiParameterNames.Provider, typeof(string), true, null, TradingApiParameterDescriptions.ManualForwardProviderRequired, TradingApiParameterDescriptions.Null),
                    new RestApiQueryContract(TradingApiParameterNames.Symbol, typeof(string), true, null, TradingApiParameterDescriptions.ManualForwardSymbolRequired, TradingApiParameterDescriptions.Null),
                    Query<string>(TradingApiParameterNames.Timeframe, null, TradingApiParameterDescriptions.ManualForwardPreviewTimeframeOptional),
                    Query<string>(TradingApiParameterNames.Interval, TradingApiParameterValues.OneMinute, TradingApiParameterDescriptions.ManualForwardPreviewIntervalDefault),
                    Query<string>(TradingApiParameterNames.Market, null, TradingApiParameterDescriptions.ManualForwardPreviewMarketOptional),
                    Query<DateTime>(TradingApiParameterNames.Cursor, null, TradingApiParameterDescriptions.ManualForwardPreviewCursor),
                    Query<int>(TradingApiParameterNames.Limit, 300, TradingApiParameterDescriptions.ManualForwardPreviewLimit)
                }
            };
        yield return Post<ManualForwardPreviewIndicatorsRequest>(TradingApiRoutes.ManualForwardPreviewIndicators, Responses(
            Json<ManualForwardIndicatorsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse))));
        // Its body override passes true, null, true, unlike the false, null, false of the
        // declared-indicators POST, so the two request bodies are described differently.
        yield return Post<ManualForwardDeclaredIndicatorsPreviewRequest>(TradingApiRoutes.ManualForwardDeclaredIndicatorsPreview, Responses(
            Json<ManualForwardIndicatorsResponse>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse)))) with
            {
                Body = new RestApiBodyContract(typeof(ManualForwardDeclaredIndicatorsPreviewRequest), true, null, true)
            };
        // Preflight's body passes false, null, true, and besides its 200 body it declares only a
        // 400 ErrorResponse, with no 404.
        yield return Post<ManualForwardPreflightRequest>(TradingApiRoutes.ManualForwardPreflight, Responses(
            Json<ManualForwardPreflightResponse>(200),
            (400, typeof(ErrorResponse)))) with
        {
            Body = new RestApiBodyContract(typeof(ManualForwardPreflightRequest), false, null, true)
        };
    }
}
