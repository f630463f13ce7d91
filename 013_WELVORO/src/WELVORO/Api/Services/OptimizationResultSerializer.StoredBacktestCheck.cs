/*
 * Checks a stored backtest result against the run request in its manifest before the result is
 * used for optimizing, and throws InvalidDataException at the first mismatch. Serialize goes in a
 * fixed order: manifest and audits first, then top-level request fields, then a one-to-one check
 * of execution accounts, then the result series, then the shown validators and corporate actions,
 * and last the final equity total. ReadTrade builds a new TradeDto from an existing trade. It
 * keeps every plain field and takes the futures-roll fields and chart prices from a five-slot JSON
 * array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WELVORO.Api.Models;
using App.Conversion;
using Backtesting;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
/// <summary>
/// Returns nothing; it only throws or completes. The manifest must be checked first, because every
/// later comparison reads the request stored inside it.
/// </summary>
internal static void Serialize(BacktestResultResponse result)
{
BacktestRunManifest manifest = null; BacktestRequest request = null; Dictionary<string, BacktestExecutionAccountResultDto> accountResults; BacktestExecutionAccountResultDto accountResult = null;
// A result with no RunManifest cannot be compared with anything, so it is rejected straight away.
manifest = result.RunManifest ?? throw new InvalidDataException("Backtest result/request account parity changed. Re-run the backtest before optimizing.");
ValidateRunManifest(manifest);
request = manifest.Request;
// Both audit validators get the stored request, so audit data is checked before any field-by-field
// comparison.
QuoteAuditWriter.Validate(request, result.RecordedQuoteScenarioAudits, result.TickQuoteQuality);
BacktestAuditValidator.Validate(request, result.PercentageSwapValuationAudits, result.TerminalPositionAudit, manifest);
// All string comparisons here are ordinal, so a difference only in letter case counts as a
// mismatch.
if (!string.Equals(result.Algorithm, request.Algorithm, StringComparison.Ordinal)) throw new InvalidDataException("Backtest result/request no longer matches the stored run request.");
if (!AreInstrumentSetsEqual(result.Instruments, request.Instruments)) throw new InvalidDataException("Backtest result/request no longer matches the stored run request.");
if (!string.Equals(result.PrimaryInstrumentId, request.PrimaryInstrumentId, StringComparison.Ordinal)) throw new InvalidDataException("Backtest result/request no longer matches the stored run request.");
if (!AreExecutionAccountSetsEqual(result.ExecutionAccounts, request.ExecutionAccounts)) throw new InvalidDataException("Backtest result/request no longer matches the stored run request.");
if (!BacktestRequestNormalizer.AreMarginSchedulesEqual(result.MarginSchedules, request.MarginSchedules)) throw new InvalidDataException("Backtest result/request no longer matches the stored run request.");
// SequenceEqual depends on order, so the same routes in a different order fail this check.
if (!result.CurrencyConversionRoutes.SequenceEqual(request.CurrencyConversionRoutes)) throw new InvalidDataException("Backtest result/request no longer matches the stored run request.");
if(!string.Equals(result.PortfolioReportingCurrency, request.PortfolioReportingCurrency, StringComparison.Ordinal)) throw new InvalidDataException("Backtest result/request no longer matches the stored run request.");
if (result.BacktestStartDate != request.StartDate) throw new InvalidDataException("Backtest result/request no longer matches the stored run request.");
if (result.BacktestEndDate != request.EndDate) throw new InvalidDataException("Backtest result/request no longer matches the stored run request.");
// The count check, the distinct-ID check and the lookup loop below together require an exact
// one-to-one match. For example, request accounts A,B with results A,A pass the count check, since
// 2 equals 2, but fail the distinct check, since 1 does not equal 2.
if (result.ExecutionAccountResults.Count != request.ExecutionAccounts.Count) throw new InvalidDataException("Backtest result/request account parity changed. Re-run the backtest before optimizing.");
if (result.ExecutionAccountResults.Select(r => r.AccountId).Distinct(StringComparer.Ordinal).Count() != result.ExecutionAccountResults.Count) throw new InvalidDataException("Backtest result/request account parity changed. Re-run the backtest before optimizing.");
// The duplicate check above must run first, because ToDictionary throws on a repeated key.
accountResults = result.ExecutionAccountResults.ToDictionary(r => r.AccountId, StringComparer.Ordinal);
foreach (BacktestExecutionAccountRequest account in request.ExecutionAccounts)
{
// Each requested account must have a result with the same Id. Its currency, broker fields,
// accounting mode, starting cash and margin mode must then all match exactly.
if (!accountResults.TryGetValue(account.Id, out accountResult)) throw new InvalidDataException("Execution account " + account.Id + " no longer matches the stored run request.");
if (!string.Equals(accountResult.AccountCurrency, account.AccountCurrency, StringComparison.Ordinal)) throw new InvalidDataException("Execution account " + account.Id + " no longer matches the stored run request.");
if (!string.Equals(accountResult.BrokerId, account.BrokerId, StringComparison.Ordinal)) throw new InvalidDataException("Execution account " + account.Id + " no longer matches the stored run request.");
if (!string.Equals(accountResult.BrokerAccountId, account.BrokerAccountId, StringComparison.Ordinal)) throw new InvalidDataException("Execution account " + account.Id + " no longer matches the stored run request.");
if (!string.Equals(accountResult.AccountingMode, account.AccountingMode, StringComparison.Ordinal)) throw new InvalidDataException("Execution account " + account.Id + " no longer matches the stored run request.");
if (accountResult.StartingCash != account.StartingCash) throw new InvalidDataException("Execution account " + account.Id + " no longer matches the stored run request.");
if (!string.Equals(accountResult.TotalMarginCalculationMode, account.TotalMarginCalculationMode, StringComparison.Ordinal)) throw new InvalidDataException("Execution account " + account.Id + " no longer matches the stored run request.");
// Zero used margin is accepted; only a negative value is rejected.
if (accountResult.UsedMargin < 0) throw new InvalidDataException("Execution account " + account.Id + " no longer matches the stored run request.");
}
// An account curve counts as aligned only when it has exactly as many points as the portfolio
// EquityCurve. A null portfolio curve makes this false, although the null check below throws
// before the flag is tested.
bool equityCurvesAligned = result.EquityCurve != null && result.ExecutionAccountResults.All(r => r.EquityCurve != null && r.EquityCurve.Count == result.EquityCurve.Count);
if (result.CommissionSettlements == null) throw new InvalidDataException("Backtest result series are missing or misaligned.");
if (result.Orders is null) throw new InvalidDataException("Backtest result series are missing or misaligned.");
if (result.EquityCurve is null) throw new InvalidDataException("Backtest result series are missing or misaligned.");
// Starting equity must equal the exact sum of account starting cash. For example, accounts holding
// 1000 and 500 require StartingEquity to be exactly 1500.
if (result.StartingEquity != result.ExecutionAccountResults.Sum(r => r.StartingCash)) throw new InvalidDataException("Backtest result equity does not match the retained account results.");
if (result.Trades is null) throw new InvalidDataException("Backtest result series are missing or misaligned.");
if (result.CorporateActions is null) throw new InvalidDataException("Backtest result series are missing or misaligned.");
if (!equityCurvesAligned) throw new InvalidDataException("Backtest result series are missing or misaligned.");
// The series checks above come first, so these validators are only reached once the orders,
// trades, equity curve, settlements and corporate actions are all present.
OrderWriter.Validate(result);
BacktestOrderValidator.ValidateOrders(result);
BacktestResultHistoryValidator.ValidateResult(result);
BacktestResultValidator.ValidateEquityCurve(result);
CorporateActionProcessor.ApplyCorporateActions(result);
SettlementValidator.Validate(result);
// This runs after ApplyCorporateActions and SettlementValidator, so it compares the result as
// those calls leave it.
if (result.FinalEquity != result.ExecutionAccountResults.Sum(r => r.FinalCash)) throw new InvalidDataException("Backtest result equity does not match the retained account results.");
}

/// <summary>
/// Only FuturesContract, IsRollLeg, RollGroupId and the two chart prices come from element. All
/// other fields are copied unchanged from trade.
/// </summary>
private static TradeDto ReadTrade(TradeDto trade,JsonElement element,long scale)
{
// The slot layout is [0] contract, [1] IsRollLeg, [2] RollGroupId or JSON null, [3] chart entry
// price and [4] chart exit price, and both prices are read with scale. IsRollLeg must be 0 or 1,
// and 1 requires a RollGroupId. A value of 0 with a RollGroupId is still accepted.
JsonElement[]values=ReadFixedArray(element,5,"fuzed execution-worker protocol violation");Int32 isRollLeg=ReadInt32(values[1], "IsRollLeg");if (isRollLeg != 0 && isRollLeg != 1) throw new InvalidDataException("Worker trade IsRollLeg must be 0 or 1.");String futuresContract=ReadString(values[0], "FuturesContract");long?rollGroupId;if (values[2].ValueKind != JsonValueKind.Null) rollGroupId = new long?(ReadInt64(values[2], "RollGroupId"));else rollGroupId = null;if (isRollLeg == 1 && !rollGroupId.HasValue) throw new InvalidDataException("Worker trade IsRollLeg=1 requires RollGroupId.");return new TradeDto()
{
Id = trade.Id,
InstrumentId = trade.InstrumentId,
ExecutionAccountId = trade.ExecutionAccountId,
AccountCurrency = trade.AccountCurrency,
ReportingCurrency = trade.ReportingCurrency,
Symbol = trade.Symbol,
Direction = trade.Direction,
EntryTime = trade.EntryTime,
EntryPrice = trade.EntryPrice,
ExitTime = trade.ExitTime,
ExitPrice = trade.ExitPrice,
Quantity = trade.Quantity,
GrossProfitAccountCurrency = trade.GrossProfitAccountCurrency,
CommissionAccountCurrency = trade.CommissionAccountCurrency,
SwapAccountCurrency = trade.SwapAccountCurrency,
NetProfitAccountCurrency = trade.NetProfitAccountCurrency,
GrossProfitReportingCurrency = trade.GrossProfitReportingCurrency,
CommissionReportingCurrency = trade.CommissionReportingCurrency,
SwapReportingCurrency = trade.SwapReportingCurrency,
NetProfitReportingCurrency = trade.NetProfitReportingCurrency,
IsOpen = trade.IsOpen,
FuturesContract = futuresContract,IsRollLeg = isRollLeg == 1,
RollGroupId = rollGroupId,ChartEntryPrice = ReadChartPrice(values[3], scale),ChartExitPrice = ReadChartPrice(values[4], scale)
};
}
}
