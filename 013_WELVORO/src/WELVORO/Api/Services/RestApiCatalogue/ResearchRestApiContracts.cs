/*
 * Declares the body, query and response contracts for a catalogue of REST operations: backtests,
 * optimizations, portfolio optimizations, batch and walk-forward runs, comparison jobs and risk
 * runs. A single static iterator yields one RestApiContractDefinition per operation. Each
 * definition names a request body type, query parameters with types, required flags and defaults,
 * and the response types for each status code. No state is kept, so every enumeration builds every
 * contract object again and calls the Messages members again. The order of the yields is the order
 * a caller sees. Entries often share Messages values, so a changed value affects each entry that
 * uses it.
 */
using System;
using System.Collections.Generic;
using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;
using Microsoft.AspNetCore.Mvc;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services.RestApiCatalogue;

/// <summary>
/// Holds no fields and no cache, so two calls to GetDefinitions hand back separate sets of newly
/// built contract objects rather than a shared list.
/// </summary>
public static class ResearchRestApiContracts
{
    /// <summary>
    /// An iterator method: none of its body runs when it is called, only as the caller enumerates.
    /// A caller that stops early never builds the later entries. If a Messages member throws, the
    /// exception surfaces from the MoveNext that reaches that entry, not from this call. Across
    /// every entry the third argument is true and the last argument is null. The fourth argument is
    /// true only in entries that pass a null body contract. Each sized array such as new T[3] must
    /// list exactly that many elements, or the code does not compile.
    /// </summary>
    public static IEnumerable<RestApiContractDefinition> GetDefinitions()
    {
        // A first Bzf entry takes a BacktestRequest body. Every body contract in this method is
        // built the same way, with true, null and false after the type. Before the risk-run
        // entries, each response contract pairs its types with the string from Messages.BZe(),
        // except where a byte array, string or ProblemDetails is returned. This entry declares
        // 202, 400 and 409, each with one type.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.DZV(), true, false, new RestApiBodyContract(typeof(BacktestRequest), true, null, false), null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(BacktestStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Takes the same BacktestRequest body under BzG with DZv. It declares both 200 and 201
        // with BacktestStartResponse and no 202, unlike the Bzf entry above. DZv is also the
        // second argument of the next entry and of the Etl entry that returns
        // WelvoroOperationResponse, each time with a different first argument.
        yield return new RestApiContractDefinition(Messages.BzG(), Messages.DZv(), true, false, new RestApiBodyContract(typeof(BacktestRequest), true, null, false), null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(201, new Type[1] { typeof(BacktestStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // BZE entries pass a null body throughout this method. They pass a null query array when
        // they declare no parameters, as this status entry does with 200, 404 and 409.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DZv(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // DZW here and DZw in the next entry are two separate Messages members, because C# names
        // are case-sensitive. The same holds for other pairs in this file, such as DzH and Dzh.
        // The 400 response declares ErrorStatusResponse, while 404 and 409 declare ErrorResponse.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DZW(), true, false, null, null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestResultResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Has the same response layout as the BacktestResultResponse entry above and differs only
        // in the 200 type and the second argument.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DZw(), true, false, null, null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestResultHeaderResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Declares two optional int query parameters, Bt with default 0 and Cq with default 500.
        // The 400 response lists two possible types in a Type[2], ErrorResponse then
        // ErrorStatusResponse, and its array size must change if a type is added or removed.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DZX(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.Bt(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.Cq(), typeof(int), false, 500, Messages.EUc(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestTradePageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[2]
            {
                typeof(ErrorResponse),
                typeof(ErrorStatusResponse)
            }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Repeats the query and error layout of the trade-page entry above with
        // BacktestOrderPageResponse as the 200 type. The arrays are separate literals, so changing
        // the 500 default or the 400 types in one entry leaves the other unchanged.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DZx(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.Bt(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.Cq(), typeof(int), false, 500, Messages.EUc(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestOrderPageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[2]
            {
                typeof(ErrorResponse),
                typeof(ErrorStatusResponse)
            }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Among the query contracts, the third argument is true exactly where the default is null.
        // Here Bbr (string), CwN and Cwn (both DateTime) are flagged required with no default. aqv
        // is optional with default 1000.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DZY(), true, false, null, new RestApiQueryContract[4]
        {
            new RestApiQueryContract(Messages.Bbr(), typeof(string), true, null, Messages.EUD(), Messages.Qu()),
            new RestApiQueryContract(Messages.CwN(), typeof(DateTime), true, null, Messages.EUd(), Messages.Qu()),
            new RestApiQueryContract(Messages.Cwn(), typeof(DateTime), true, null, Messages.EUE(), Messages.Qu()),
            new RestApiQueryContract(Messages.aqv(), typeof(int), false, 1000, Messages.EUe(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestTradeMarkerPageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Reuses the query name aqv with a different default (500) and description (EUF) from the
        // marker entry above. Each entry carries its own default, so the same name can mean a
        // different default per operation.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DZy(), true, false, null, new RestApiQueryContract[1]
        {
            new RestApiQueryContract(Messages.aqv(), typeof(int), false, 500, Messages.EUF(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BrokerHistoryResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Declares byte[] for 200, paired with the ELq string instead of BZe. It is the only
        // response contract in the file that passes a header array as its fifth argument: one
        // header named ELt, typed string, flagged true and described by EUf.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DZZ(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(byte[]) }, new string[1] { Messages.ELq() }, null, new RestApiHeaderContract[1]
            {
                new RestApiHeaderContract(Messages.ELt(), typeof(string), true, Messages.EUf())
            }),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Pages with Bt (default 0) and Cq (default 2000). The Cq description is EUG, not EUc.
        // Across the file, Cq uses EUc with defaults 500 and 250, and EUG with 2000 and 5000. This
        // entry also adds a 500 response typed ProblemDetails and paired with BZF, the string used
        // with every ProblemDetails entry that passes a string array.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DZz(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.Bt(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.Cq(), typeof(int), false, 2000, Messages.EUG(), Messages.Qu())
        }, new RestApiResponseContract[5]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestBarsResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Declares only a 200 with an array of BacktestHistoryEntry and no error status codes at
        // all.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzA(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestHistoryEntry[]) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Has the same single-200 shape as the history entry above, returning an array of
        // BacktestStatusResponse.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dza(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestStatusResponse[]) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // An Etl entry with the fourth argument true and no body. Its 502 typed ProblemDetails
        // appears only here and in the matching Etl entry for the optimization second argument
        // Dzb.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.DZv(), true, true, null, null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WelvoroOperationResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(502, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Takes an OptimizationRequest body. Its 400 lists ErrorDetailsResponse first and
        // ErrorResponse second, and the Type array keeps that order as written.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.DzB(), true, false, new RestApiBodyContract(typeof(OptimizationRequest), true, null, false), null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(OptimizationStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[2]
            {
                typeof(ErrorDetailsResponse),
                typeof(ErrorResponse)
            }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Matches the BzG BacktestRequest entry in shape, with 200 and 201 both typed
        // OptimizationStartResponse. Dzb is shared with the status entry below and with the Etl
        // entry further down.
        yield return new RestApiContractDefinition(Messages.BzG(), Messages.Dzb(), true, false, new RestApiBodyContract(typeof(OptimizationRequest), true, null, false), null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(OptimizationStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(201, new Type[1] { typeof(OptimizationStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Has the status shape used for backtests: 200, 404 and 409, here with
        // OptimizationStatusResponse.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzb(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(OptimizationStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Unlike the backtest result entry, declares no 400, only 200, 404 and 409.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzC(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(OptimizationResultResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Pages with BP rather than Bt, with default 0 and the same EUC description. aqv defaults
        // to 100 here and is described by EUg.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzc(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.BP(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.aqv(), typeof(int), false, 100, Messages.EUg(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(OptimizationCandidatePageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Returns byte[] with ELq like the earlier byte-array entry, but declares no header
        // contract.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzD(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(byte[]) }, new string[1] { Messages.ELq() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Declares BacktestResultResponse as the 200 type under the optimization-side second
        // argument Dzd.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzd(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestResultResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Has the same Bt and Cq defaults (0 and 2000) as the earlier BacktestBarsResponse entry,
        // but lists no 500 response.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzE(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.Bt(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.Cq(), typeof(int), false, 2000, Messages.EUG(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BacktestBarsResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A list entry with only a 200 typed as an array of OptimizationStatusResponse.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dze(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(OptimizationStatusResponse[]) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A list entry with only a 200 typed as an array of OptimizationHistoryEntry.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzF(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(OptimizationHistoryEntry[]) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Mirrors the backtest Etl entry, including 409 and 502, for the Dzb second argument.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.Dzb(), true, true, null, null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WelvoroOperationResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(502, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Takes the same OptimizationRequest body as the optimization start entry but declares
        // only 200 (OptimizationEstimateResponse) and 400, with no 409.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.Dzf(), true, false, new RestApiBodyContract(typeof(OptimizationRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(OptimizationEstimateResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Takes a PortfolioOptimizationRequest body and declares just 202 and 400.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.DzG(), true, false, new RestApiBodyContract(typeof(PortfolioOptimizationRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(PortfolioOptimizationStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Declares only 200 and 404. Dzg is also the second argument of the Etl entry that returns
        // MessageResponse.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzg(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioOptimizationStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // This entry (DzH) and the next (Dzh) both return PortfolioOptimizationResult. Their
        // second arguments differ only in letter case.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzH(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioOptimizationResult) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Has the same response layout as the entry above under the Dzh member.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzh(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioOptimizationResult) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Pages with BP (default 0) and aqv (default 200). The optimization candidate page uses
        // 100 for the same pair of names.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzI(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.BP(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.aqv(), typeof(int), false, 200, Messages.EUg(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioCandidatePageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Returns a single PortfolioCandidateResult, with 404 and 409 as the error cases.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzi(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioCandidateResult) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Cq defaults to 5000, the largest int default declared in this file, with EUG as its
        // description. A 500 ProblemDetails paired with BZF is also declared.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzJ(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.Bt(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.Cq(), typeof(int), false, 5000, Messages.EUG(), Messages.Qu())
        }, new RestApiResponseContract[5]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioCandidateChartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Pages with Bt 0 and Cq 250. Cq is described by EUc, which accompanies the 500 and 250
        // page-size defaults.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzj(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.Bt(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.Cq(), typeof(int), false, 250, Messages.EUc(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioCandidateTradePageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Has the same paging defaults and error layout as the trade-page entry above, with
        // PortfolioCandidateOrderPageResponse as the 200 type.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzK(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.Bt(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.Cq(), typeof(int), false, 250, Messages.EUc(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioCandidateOrderPageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A list entry with a single 200 typed as an array of PortfolioOptimizationStatusResponse.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzk(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioOptimizationStatusResponse[]) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A list entry with a single 200 typed as an array of PortfolioOptimizationHistoryEntry.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzL(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioOptimizationHistoryEntry[]) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // This removal returns MessageResponse and lists no 409. Many Etl entries above return
        // WelvoroOperationResponse and list a 409; the exceptions are those under dAB and dAe.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.Dzg(), true, true, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(MessageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Declares a FolderResponse on 200 and 404 on failure. The later dae and DzR entries
        // repeat this layout.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzl(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(FolderResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Takes a PortfolioOptimizationRequest body like the portfolio start entry, but returns
        // PortfolioOptimizationEstimate on 200 with only 400 as the error.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.DzM(), true, false, new RestApiBodyContract(typeof(PortfolioOptimizationRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioOptimizationEstimate) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // The 200 type is string, paired with the DtL string rather than BZe. Every string-typed
        // 200 in this file uses DtL.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzm(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(string) }, new string[1] { Messages.DtL() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // The third entry to return PortfolioOptimizationResult. This one lists only 404 as an
        // error, while the DzH and Dzh entries also list 409.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzN(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioOptimizationResult) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Returns an array of StrategySensitivityPointResponse with only 404 as the error.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzn(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(StrategySensitivityPointResponse[]) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Has the same string-with-DtL 200 as the DzO entry above, with only 404 as the error.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzO(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(string) }, new string[1] { Messages.DtL() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A string-returning entry that adds 409 and a 500 typed ProblemDetails to the 404.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzr(), true, false, null, null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(string) }, new string[1] { Messages.DtL() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Declares an array of ParameterSensitivityData for 200, with 404, 409 and 500 as in its
        // neighbours.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzS(), true, false, null, null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(ParameterSensitivityData[]) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Repeats the string, 404, 409 and 500 layout of the Dzr entry.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzs(), true, false, null, null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(string) }, new string[1] { Messages.DtL() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Takes a BatchBacktestRequest body and declares 202, 400 and 500, with no 409.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.DzT(), true, false, new RestApiBodyContract(typeof(BatchBacktestRequest), true, null, false), null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(BatchBacktestStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // A status entry with 200 and 404 only. Dzt is shared with the Etl entry that follows.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzt(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchBacktestStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // An Etl entry returning WelvoroOperationResponse with 404 and 409 but no 502.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.Dzt(), true, true, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WelvoroOperationResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A list entry with only a 200 typed as an array of BatchBacktestHistoryEntry.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzU(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchBacktestHistoryEntry[]) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Has the same start shape as the batch backtest entry, 202, 400 and 500, with
        // BatchOptimizationRequest as the body.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.Dzu(), true, false, new RestApiBodyContract(typeof(BatchOptimizationRequest), true, null, false), null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(BatchOptimizationStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // A status entry with 200 and 404. DzV is also the second argument of the Etl entry that
        // returns BatchOptimizationStatusResponse.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzV(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchOptimizationStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A BzG entry whose body is BatchOptimizationRuntimeUpdateRequest. It declares a single
        // 200 (BatchOptimizationRuntimeSettingsResponse), not the 200 and 201 pair of the earlier
        // BzG entries.
        yield return new RestApiContractDefinition(Messages.BzG(), Messages.Dzv(), true, false, new RestApiBodyContract(typeof(BatchOptimizationRuntimeUpdateRequest), true, null, false), null, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchOptimizationRuntimeSettingsResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Takes a BatchWorkerSlotAddRequest body and returns BatchWorkerSlotOperationResponse. DzW
        // is shared with the BZE entry that lists worker slot statuses.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.DzW(), true, false, new RestApiBodyContract(typeof(BatchWorkerSlotAddRequest), true, null, false), null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchWorkerSlotOperationResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // An Etl entry that also takes a query: BlY, an optional string whose default is whatever
        // Messages.Id() returns when this entry is built.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.Dzw(), true, true, null, new RestApiQueryContract[1]
        {
            new RestApiQueryContract(Messages.BlY(), typeof(string), false, Messages.Id(), Messages.EUH(), Messages.Qu())
        }, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchWorkerSlotOperationResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Takes a BatchWorkerSlotQuarantineRequest body and declares only 200 and 404, with no
        // 500, unlike the add and Etl slot entries.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.DzX(), true, false, new RestApiBodyContract(typeof(BatchWorkerSlotQuarantineRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchWorkerSlotOperationResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // One of only three Bzf entries that pass a null body. All three set the fourth argument
        // to true, matching the Etl entries.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.Dzx(), true, true, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchWorkerSlotOperationResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Shares DzW with the slot-add entry and returns an array of
        // BatchOptimizationWorkerSlotStatus.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzW(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchOptimizationWorkerSlotStatus[]) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Returns an array of BatchOptimizationLeaderboardEntry with 404 as the only error.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzY(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchOptimizationLeaderboardEntry[]) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Returns an array of BatchOptimizationEventDto. The same type is used again for the
        // walk-forward dAd entry.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzy(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchOptimizationEventDto[]) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // The only entry whose 409 declares a non-error type. Both 200 and 409 list
        // BatchOptimizationStatusResponse.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.DzV(), true, true, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchOptimizationStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(409, new Type[1] { typeof(BatchOptimizationStatusResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Declares a single optional int query hV, default 100, with description EUh. The 200 type
        // is a history page.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzZ(), true, false, null, new RestApiQueryContract[1]
        {
            new RestApiQueryContract(Messages.hV(), typeof(int), false, 100, Messages.EUh(), Messages.Qu())
        }, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchOptimizationHistoryPageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Takes a WalkForwardBatchRequest body and declares 202 and 500 but no 400.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.Dzz(), true, false, new RestApiBodyContract(typeof(WalkForwardBatchRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(WalkForwardBatchStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(500, new Type[1] { typeof(ProblemDetails) }, new string[1] { Messages.BZF() }, null, null)
        }, null);
        // Uses the same query name hV and default 100 as the batch history page, but takes its
        // description from EUg rather than EUh.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dAA(), true, false, null, new RestApiQueryContract[1]
        {
            new RestApiQueryContract(Messages.hV(), typeof(int), false, 100, Messages.EUg(), Messages.Qu())
        }, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardBatchCatalogPageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Returns a single WalkForwardBatchCatalogEntry, or 404.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dAa(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardBatchCatalogEntry) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A status entry with 200 and 404. dAB is shared with the Etl entry below.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dAB(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardBatchStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A BzG runtime update that returns WalkForwardBatchStatusResponse. It declares 404 but no
        // 400.
        yield return new RestApiContractDefinition(Messages.BzG(), Messages.dAb(), true, false, new RestApiBodyContract(typeof(WalkForwardBatchRuntimeUpdateRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardBatchStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Shares dAB with the status entry above.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.dAB(), true, true, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WelvoroOperationResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A Bzf entry with no body and the fourth argument true. It returns
        // WalkForwardBatchStatusResponse and declares both 400 and 404.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.dAC(), true, true, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardBatchStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Declares the same 202 type, WalkForwardBatchStartResponse, as the
        // WalkForwardBatchRequest entry, but with 400 instead of 500 as its error.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.dAc(), true, false, new RestApiBodyContract(typeof(WalkForwardBatchFromOptimizationRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(WalkForwardBatchStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // This entry and the Bzf one below share dAD and both return
        // WalkForwardBatchSummaryResponse on 200. Only the first and fourth arguments tell them
        // apart.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dAD(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardBatchSummaryResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // The third Bzf entry with a null body and the fourth argument true.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.dAD(), true, true, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardBatchSummaryResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Reuses BatchOptimizationEventDto[] as the 200 type under the walk-forward second
        // argument dAd.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dAd(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(BatchOptimizationEventDto[]) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Takes a WalkForwardRequest body and declares 202 and 400 only.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.dAE(), true, false, new RestApiBodyContract(typeof(WalkForwardRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(WalkForwardStartResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A status entry with 200 and 404. dAe is shared with the Etl entry below.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dAe(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Declares WalkForwardResultResponse with both 400 and 404.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dAF(), true, false, null, null, new RestApiResponseContract[3]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardResultResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Shares dAe with the status entry above.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.dAe(), true, true, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WelvoroOperationResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // A list entry with a single 200 typed as an array of WalkForwardHistoryEntry.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dAf(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(WalkForwardHistoryEntry[]) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Takes a CTraderComparisonRequest body, and its 202 returns
        // CTraderComparisonStatusResponse rather than a separate start-response type. daD is also
        // used by the list entry below.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.daD(), true, false, new RestApiBodyContract(typeof(CTraderComparisonRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(CTraderComparisonStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Shares daD with the entry above and returns an array of CTraderComparisonStatusResponse
        // with no error codes.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.daD(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(CTraderComparisonStatusResponse[]) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // This entry (dad) and the next (daE) both return a single CTraderComparisonStatusResponse
        // or 404.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dad(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(CTraderComparisonStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Has the same response layout as the dad entry above.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.daE(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(CTraderComparisonStatusResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // An Etl entry returning MessageResponse with 404 only. It shares dad with the status
        // entry.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.dad(), true, true, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(MessageResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Repeats the FolderResponse and 404 layout seen in the portfolio entries.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.dae(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(FolderResponse) }, new string[1] { Messages.BZe() }, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, new string[1] { Messages.BZe() }, null, null)
        }, null);
        // Starts a run of entries that pass null for the response array and declare only query
        // parameters. Jk is a required string with no default.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DWl(), true, false, null, new RestApiQueryContract[1]
        {
            new RestApiQueryContract(Messages.Jk(), typeof(string), true, null, Messages.EUI(), Messages.Qu())
        }, null, null);
        // Flags the first two string queries as required with null defaults. The third is optional
        // and defaults to the value of Messages.GO().
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dsy(), true, false, null, new RestApiQueryContract[3]
        {
            new RestApiQueryContract(Messages.Fp(), typeof(string), true, null, Messages.EUi(), Messages.Qu()),
            new RestApiQueryContract(Messages.JB(), typeof(string), true, null, Messages.EUJ(), Messages.Qu()),
            new RestApiQueryContract(Messages.qp(), typeof(string), false, Messages.GO(), Messages.EUj(), Messages.Qu())
        }, null, null);
        // The only query contract with a null description. It declares a bool defaulting to true.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DsZ(), true, false, null, new RestApiQueryContract[1]
        {
            new RestApiQueryContract(Messages.EUK(), typeof(bool), false, true, null, Messages.Qu())
        }, null, null);
        // The only double-typed query in the file, cIc, defaults to 0.75. BP 0 and aqv 100 follow
        // as paging values, matching the optimization candidate page.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dvh(), true, false, null, new RestApiQueryContract[4]
        {
            new RestApiQueryContract(Messages.chx(), typeof(string), false, Messages.aou(), Messages.EUk(), Messages.Qu()),
            new RestApiQueryContract(Messages.cIc(), typeof(double), false, 0.75, Messages.EUL(), Messages.Qu()),
            new RestApiQueryContract(Messages.BP(), typeof(int), false, 0, Messages.EUC(), Messages.Qu()),
            new RestApiQueryContract(Messages.aqv(), typeof(int), false, 100, Messages.EUg(), Messages.Qu())
        }, null, null);
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DWB(), true, false, null, new RestApiQueryContract[1]
        {
            new RestApiQueryContract(Messages.cnB(), typeof(string), false, Messages.TJ(), Messages.EUl(), Messages.Qu())
        }, null, null);
        // The only body-carrying entry with neither queries nor responses. Everything after the
        // body contract is null.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.Dvq(), true, false, new RestApiBodyContract(typeof(PortfolioLiveExportRequest), true, null, false), null, null, null);
        // From here to the end, every response contract passes null instead of a BZe-style string.
        // The 200 type is the interface IReadOnlyList<RiskRunSummary> rather than an array. aqv
        // defaults to 50, and the bool EUm defaults to false.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DWS(), true, false, null, new RestApiQueryContract[2]
        {
            new RestApiQueryContract(Messages.aqv(), typeof(int), false, 50, Messages.EUM(), Messages.Qu()),
            new RestApiQueryContract(Messages.EUm(), typeof(bool), false, false, Messages.EUN(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(IReadOnlyList<RiskRunSummary>) }, null, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(422, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(503, new Type[1] { typeof(ErrorResponse) }, null, null, null)
        }, null);
        // Declares 200, 400, 422 and 503 with FactorRiskRunListResponse. Dtl is shared with the
        // FactorRiskRunSaveRequest entry below.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dtl(), true, false, null, new RestApiQueryContract[1]
        {
            new RestApiQueryContract(Messages.aqv(), typeof(int), false, 100, Messages.EUg(), Messages.Qu())
        }, new RestApiResponseContract[4]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(FactorRiskRunListResponse) }, null, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(422, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(503, new Type[1] { typeof(ErrorResponse) }, null, null, null)
        }, null);
        // Yields one entry for each of the two route strings. Both strings are read once, when the
        // string array is built. A third route added here gets a third identical entry with no
        // other change.
        foreach (string route in new string[2] { Messages.EUn(), Messages.EUO() })
        {
            // Builds a new query array for each route, so the two entries share layout but not
            // objects. All three queries are optional strings whose defaults come from Messages
            // members.
            yield return new RestApiContractDefinition(Messages.BZE(), route, true, false, null, new RestApiQueryContract[3]
            {
                new RestApiQueryContract(Messages.Tq(), typeof(string), false, Messages.bf(), Messages.EUo(), Messages.Qu()),
                new RestApiQueryContract(Messages.sp(), typeof(string), false, Messages.sG(), Messages.EUP(), Messages.Qu()),
                new RestApiQueryContract(Messages.sQ(), typeof(string), false, Messages.Gp(), Messages.EUp(), Messages.Qu())
            }, null, null);
        }
        // The only entry in the file that declares a 429 response. Its 202 returns RiskRun, and
        // DWS is shared with the run-list entry above.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.DWS(), true, false, new RestApiBodyContract(typeof(RiskRunStartRequest), true, null, false), null, new RestApiResponseContract[5]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(RiskRun) }, null, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(422, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(429, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(503, new Type[1] { typeof(ErrorResponse) }, null, null, null)
        }, null);
        // Returns FactorRiskSavedRun on 200. It also lists 404, which the matching Dtl list entry
        // does not.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.Dtl(), true, false, new RestApiBodyContract(typeof(FactorRiskRunSaveRequest), true, null, false), null, new RestApiResponseContract[5]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(FactorRiskSavedRun) }, null, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(422, new Type[1] { typeof(ErrorResponse) }, null, null, null),
            new RestApiResponseContract(503, new Type[1] { typeof(ErrorResponse) }, null, null, null)
        }, null);
        // Takes a PortfolioCTraderOptimizationRequest body and declares 202 and 400 only.
        yield return new RestApiContractDefinition(Messages.Bzf(), Messages.Dzo(), true, false, new RestApiBodyContract(typeof(PortfolioCTraderOptimizationRequest), true, null, false), null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(202, new Type[1] { typeof(PortfolioCTraderOptimizationStartResponse) }, null, null, null),
            new RestApiResponseContract(400, new Type[1] { typeof(ErrorResponse) }, null, null, null)
        }, null);
        // A status entry with 200 and 404. DzP is shared with the Etl MessageResponse entry below.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzP(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioCTraderOptimizationStatusResponse) }, null, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, null, null, null)
        }, null);
        // Returns PortfolioCTraderOptimizationResult or 404.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzp(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioCTraderOptimizationResult) }, null, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, null, null, null)
        }, null);
        // A list entry with a single 200 typed as an array of
        // PortfolioCTraderOptimizationStatusResponse.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzQ(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioCTraderOptimizationStatusResponse[]) }, null, null, null)
        }, null);
        // A list entry with a single 200 typed as an array of
        // PortfolioCTraderOptimizationHistoryEntry.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.Dzq(), true, false, null, null, new RestApiResponseContract[1]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(PortfolioCTraderOptimizationHistoryEntry[]) }, null, null, null)
        }, null);
        // Returns MessageResponse with 404 like the other MessageResponse Etl entries, but with
        // null response strings.
        yield return new RestApiContractDefinition(Messages.Etl(), Messages.DzP(), true, true, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(MessageResponse) }, null, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, null, null, null)
        }, null);
        // The final yield. After this FolderResponse entry the iterator ends, and the caller's
        // enumeration completes.
        yield return new RestApiContractDefinition(Messages.BZE(), Messages.DzR(), true, false, null, null, new RestApiResponseContract[2]
        {
            new RestApiResponseContract(200, new Type[1] { typeof(FolderResponse) }, null, null, null),
            new RestApiResponseContract(404, new Type[1] { typeof(ErrorResponse) }, null, null, null)
        }, null);
    }
}
