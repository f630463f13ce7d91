/*
 * Holds one instrument's request together with the engine and provider symbols, the source and
 * data resolutions, and the market schedule path resolved for it.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Models;

namespace Analytics.Series;

internal sealed partial record InstrumentBinding
{
	public BacktestInstrumentRequest Request { get; init; }
	public Symbol EngineSymbol { get; init; }
	public Symbol ProviderSymbol { get; init; }
	public Timeframe SourceResolution { get; init; }
	public Timeframe DataResolution { get; init; }
	public string MarketSchedulePath { get; init; }
}
