/*
 * Lists the REST contracts for market-data and broker integration routes as a lazy sequence of
 * RestApiContractDefinition values, grouped by integration. Each entry pairs an HTTP method and a
 * route from TradingApiRoutes with the response bodies for each status code. The Get, Put, Post
 * and Contract helpers of the partial class build each entry, and the Responses and Json helpers
 * build its response set. Where an entry needs query parameters or a different body, a `with`
 * expression copies the built definition and replaces only that property. Loops emit the same
 * contract shape for several routes, prefixes or methods.
 */
using WELVORO.Api.Endpoints;
using WELVORO.Api.Models;
using WELVORO.Massive;
using Microsoft.AspNetCore.Http;

namespace WELVORO.Api.Services.RestApiCatalogue;

public static partial class TradingRestApiContracts
{
    /// <summary>
    /// An iterator: nothing is built until the sequence is enumerated. Each enumeration runs the
    /// body again and creates new definitions, in the order of the yield statements below.
    /// </summary>
    private static IEnumerable<RestApiContractDefinition> EnumerateIntegrationContracts()
    {
        // The settings GET lists only a 200 body, while the PUT that follows also declares a 400
        // ErrorResponse; both answer with MassiveSettingsResponse.
        yield return Get(TradingApiRoutes.MassiveSettings, Responses(Json<MassiveSettingsResponse>(200)));
        yield return Put<MassiveSettingsUpdateRequest>(TradingApiRoutes.MassiveSettings, Responses(Json<MassiveSettingsResponse>(200), (400, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.MassiveUsage, Responses(Json<MassiveUsageResponse>(200)));
        // The `with` expression leaves the definition built by Get unchanged and yields a copy
        // whose Parameters are these two boolean query flags, each passed false right after its
        // name.
        yield return Get(TradingApiRoutes.AlpacaMarketDataFeed, Responses(Json<AlpacaMarketDataFeedResponse>(200))) with
        {
            Parameters = new[]
            {
                Query<bool>(TradingApiParameterNames.NoCache, false, TradingApiParameterDescriptions.ForceFreshDiscovery),
                Query<bool>(TradingApiParameterNames.PersistResult, false, TradingApiParameterDescriptions.PersistDiscovery)
            }
        };
        yield return Put<AlpacaMarketDataFeedUpdateRequest>(TradingApiRoutes.AlpacaMarketDataFeed, Responses(Json<AlpacaMarketDataFeedResponse>(200), (400, typeof(ErrorResponse))));
        // Post<T> already receives the request type; the `with` copy then replaces the body with
        // one built directly from the same type and the arguments false, null, false.
        yield return Post<AlpacaAccountCheckRequest>(TradingApiRoutes.AlpacaCheckAccount, Responses(Json<AlpacaAccountCheckResponse>(200), (400, typeof(ErrorResponse))))
            with { Body = new RestApiBodyContract(typeof(AlpacaAccountCheckRequest), false, null, false) };

        // Download starts answer 202 with DownloadStartResponse, the HTTP status for an accepted
        // request; the status and list routes that follow report on it with their own contracts.
        yield return Post<CTraderDownloadRequest>(TradingApiRoutes.CTraderDownload, Responses(Json<DownloadStartResponse>(202), (400, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.CTraderDownloadStatus, Responses(Json<CTraderDownloadStatusContract>(200), (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.CTraderDownloadList, Responses(Json<DownloadListContract[]>(200)));
        yield return Post(TradingApiRoutes.CTraderSecurityMaster, Responses(Json<CTraderSecurityMasterContract>(200), (500, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.CTraderSymbols, Responses(Json<CTraderSymbolInfo[]>(200), (500, typeof(ErrorResponse))));
        // The 400 entry carries two types, string and ErrorResponse, so this route documents two
        // possible bodies for that status.
        yield return Get(TradingApiRoutes.CTraderSymbolSizing, Responses(Json<CTraderSymbolTradeSizingResponse>(200), (400, typeof(string), typeof(ErrorResponse))));

        yield return Post<MassiveDownloadApiRequest>(TradingApiRoutes.MassiveDownloadKlines, Responses(Json<DownloadStartResponse>(202), (400, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.MassiveArchiveCatalog, Responses(
            Json<MassiveArchiveCohortCatalogEntry[]>(200)));
        // The archive routes from here on declare 409 and 422 ErrorResponse bodies besides 400 and
        // 404. The plan POST returns a MassiveArchivePlan, while the start POST returns a
        // MassiveArchiveJob.
        yield return Post<MassiveArchivePlanRequest>(TradingApiRoutes.MassiveArchivesForPlan, Responses(
            Json<MassiveArchivePlan>(200),
            (400, typeof(ErrorResponse)),
            (409, typeof(ErrorResponse)),
            (422, typeof(ErrorResponse))));
        yield return Post<MassiveArchiveStartRequest>(TradingApiRoutes.MassiveArchivesFor, Responses(
            Json<MassiveArchiveJob>(200),
            (400, typeof(ErrorResponse)),
            (404, typeof(ErrorResponse)),
            (409, typeof(ErrorResponse)),
            (422, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.MassiveArchiveJobs, Responses(
            Json<MassiveArchiveJob[]>(200),
            (409, typeof(ErrorResponse)),
            (422, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.MassiveArchiveJob, Responses(
            Json<MassiveArchiveJob>(200),
            (404, typeof(ErrorResponse)),
            (409, typeof(ErrorResponse)),
            (422, typeof(ErrorResponse))));
        // HttpMethods.Get and HttpMethods.Post select the method of each contract, so the cancel
        // route is declared once with each method, with identical responses.
        foreach (var suffix in new[] { HttpMethods.Get, HttpMethods.Post })
        {
            // A fresh response set is built on each of the two passes, so the GET and POST
            // contracts do not share one instance.
            var responses = Responses(
                Json<MassiveArchiveJob>(200),
                (404, typeof(ErrorResponse)),
                (409, typeof(ErrorResponse)),
                (422, typeof(ErrorResponse)));
            // Any method other than HttpMethods.Get falls to Post, so adding a third method to the
            // array would yield another POST rather than that method.
            yield return suffix == HttpMethods.Get
                ? Get(TradingApiRoutes.MassiveArchiveJobCancel, responses)
                : Post(TradingApiRoutes.MassiveArchiveJobCancel, responses);
        }
        yield return Get(TradingApiRoutes.MassiveDownloadStatus, Responses(Json<MassiveDownloadStatusContract>(200), (404, typeof(ErrorResponse))));
        yield return Post(TradingApiRoutes.MassiveDownloadCancel, Responses(Json<DownloadCancelContract>(200), (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.MassiveDownloadList, Responses(Json<MassiveDownloadListContract[]>(200)));
        yield return Post(TradingApiRoutes.MassiveSecurityMaster, Responses(Json<SecurityMasterFilesContract>(200), (500, typeof(ErrorResponse))));
        // The Date parameter is built with the RestApiQueryContract constructor rather than
        // Query<T>. It passes typeof(DateOnly), true and null along with its description and
        // TradingApiParameterDescriptions.Null.
        yield return Post(TradingApiRoutes.MassiveUniverseSnapshot, Responses(Json<MassiveUniverseSnapshotResult>(200), (400, typeof(ErrorResponse)))) with
        {
            Parameters = new[]
            {
                new RestApiQueryContract(TradingApiParameterNames.Date, typeof(DateOnly), true, null, TradingApiParameterDescriptions.SnapshotDateOptional, TradingApiParameterDescriptions.Null)
            }
        };
        // Verify takes Symbol and Day as query parameters, both built with the constructor, with
        // true and a null description, and returns a MassiveQuoteArchive.Verification on 200.
        yield return Get(
            TradingApiRoutes.MassiveArchivesVerify,
            Responses(
                Json<MassiveQuoteArchive.Verification>(200),
                (400, typeof(ErrorResponse)),
                (404, typeof(ErrorResponse)))) with
            {
                Parameters = new[]
                {
                    new RestApiQueryContract(TradingApiParameterNames.Symbol, typeof(string), true, null, null, TradingApiParameterDescriptions.Null),
                    new RestApiQueryContract(TradingApiParameterNames.Day, typeof(DateOnly), true, null, null, TradingApiParameterDescriptions.Null)
                }
            };
        yield return Get(TradingApiRoutes.MassiveSymbols, Responses(Json<MassiveSymbolInfo[]>(200), (500, typeof(ErrorResponse))));

        // Each of the seven contracts inside is yielded once per prefix, so the loop emits
        // fourteen definitions. Routes are joined by plain string concatenation, so any separator
        // between prefix and route must already be part of one of the two strings.
        foreach (var prefix in new[] { TradingApiRoutes.AlpacaRoutePrefix, TradingApiRoutes.AlpacaAlternateRoutePrefix })
        {
            yield return Post<AlpacaDownloadApiRequest>(prefix + TradingApiRoutes.AlpacaDownloadKlines, Responses(Json<DownloadStartResponse>(202), (400, typeof(ErrorResponse))));
            yield return Get(prefix + TradingApiRoutes.AlpacaDownload, Responses(Json<AlpacaDownloadStatusContract>(200), (404, typeof(ErrorResponse))));
            yield return Post(prefix + TradingApiRoutes.AlpacaDownloadCancel, Responses(Json<DownloadCancelContract>(200), (404, typeof(ErrorResponse))));
            yield return Get(prefix + TradingApiRoutes.AlpacaDownloadList, Responses(Json<AlpacaDownloadListContract[]>(200)));
            yield return Post<AlpacaSecurityMasterApiRequest>(prefix + TradingApiRoutes.AlpacaSecurityMaster, Responses(Json<SecurityMasterFilesContract>(200), (400, typeof(ErrorResponse)), (500, typeof(ErrorResponse))));
            // Symbols is declared twice on the same route: a POST that takes an
            // AlpacaConnectionApiRequest body and a GET without one, with identical responses.
            yield return Post<AlpacaConnectionApiRequest>(prefix + TradingApiRoutes.AlpacaSymbols, Responses(Json<AlpacaSymbolInfo[]>(200), (400, typeof(ErrorResponse)), (500, typeof(ErrorResponse))));
            yield return Get(prefix + TradingApiRoutes.AlpacaSymbols, Responses(Json<AlpacaSymbolInfo[]>(200), (400, typeof(ErrorResponse)), (500, typeof(ErrorResponse))));
        }

        yield return Post<AlpacaCryptoFeesApiRequest>(TradingApiRoutes.AlpacaFees, Responses(
            Json<AlpacaCryptoFeesContract>(200),
            (400, typeof(ErrorResponse)),
            (500, typeof(ErrorResponse))));
        // Fees likewise pairs a POST with a body and a GET whose copy adds query parameters: From
        // and To are passed null, and FeeLimit is passed 1000.
        yield return Get(TradingApiRoutes.AlpacaFees, Responses(
            Json<AlpacaCryptoFeesContract>(200),
            (400, typeof(ErrorResponse)),
            (500, typeof(ErrorResponse))))
            with
            {
                Parameters = new[]
                {
                    Query<DateTime>(TradingApiParameterNames.From, null, TradingApiParameterDescriptions.RequestboundFromOptional),
                    Query<DateTime>(TradingApiParameterNames.To, null, TradingApiParameterDescriptions.RequestboundToOptional),
                    Query<int>(TradingApiParameterNames.FeeLimit, 1000, null)
                }
            };

        yield return Get(TradingApiRoutes.BinanceStatus, Responses(Json<BinanceStatusContract>(200)));
        yield return Post<BinanceConnectionApiRequest>(TradingApiRoutes.BinanceConnect, Responses(Json<BinanceConnectContract>(200), (400, typeof(ErrorResponse)), (500, typeof(ErrorResponse))));
        yield return Post(TradingApiRoutes.BinanceDisconnect, Responses(Json<TradingSuccessResponse>(200)));
        yield return Post<BinanceConnectionApiRequest>(TradingApiRoutes.BinanceSymbols, Responses(Json<BinanceSymbolContract[]>(200), (400, typeof(ErrorResponse)), (500, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.BinanceSymbols, Responses(Json<BinanceSymbolContract[]>(200), (400, typeof(ErrorResponse)), (500, typeof(ErrorResponse))));
        // Unlike the other download starts here, the Binance one returns
        // ProfileDownloadStartContract with 202. Its cancel below returns IdStatusResponse rather
        // than DownloadCancelContract.
        yield return Post<BinanceDownloadApiRequest>(TradingApiRoutes.BinanceDownloadKlines, Responses(Json<ProfileDownloadStartContract>(202), (400, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.BinanceDownload, Responses(Json<BinanceDownloadStatusContract>(200), (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.BinanceDownloadList, Responses(Json<BinanceDownloadListContract[]>(200)));
        yield return Post(TradingApiRoutes.BinanceDownloadCancel, Responses(Json<IdStatusResponse>(200), (404, typeof(ErrorResponse))));
        yield return Post<BinanceSecurityMasterApiRequest>(TradingApiRoutes.BinanceSecurityMaster, Responses(Json<BinanceSecurityMasterContract>(200), (400, typeof(ErrorResponse)), (500, typeof(ErrorResponse))));

        yield return Get(TradingApiRoutes.InteractiveBrokersStatus, Responses(Json<InteractiveBrokersCryptoStatusContract>(200)));
        // Contract takes the method as a value from TradingApiMethods. Both passes yield the same
        // route with a 200 body of InteractiveBrokersCryptoSymbolContract[] and differ only in
        // that method.
        foreach (var method in new[] { TradingApiMethods.InteractiveBrokersSymbolsQuery, TradingApiMethods.InteractiveBrokersSymbolsRefresh })
        {
            yield return Contract(method, TradingApiRoutes.InteractiveBrokersSymbols, Responses(Json<InteractiveBrokersCryptoSymbolContract[]>(200)));
        }
        yield return Post<InteractiveBrokersCryptoDownloadApiRequest>(TradingApiRoutes.InteractiveBrokersDownload, Responses(Json<DownloadStartResponse>(202), (400, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.InteractiveBrokersDownloadStatus, Responses(Json<CryptoDownloadStatusContract>(200), (404, typeof(ErrorResponse))));
        yield return Get(TradingApiRoutes.InteractiveBrokersDownloadList, Responses(Json<CryptoDownloadListContract[]>(200)));
        yield return Post(TradingApiRoutes.InteractiveBrokersDownloadCancel, Responses(Json<IdStatusResponse>(200), (404, typeof(ErrorResponse))));
    }
}
