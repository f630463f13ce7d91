/*
 * Builds the random trader's settings from one row of an external table given as name-value
 * strings. Each required key is read and converted, and a missing key throws from the dictionary
 * indexer. The symbol list and the allocation list are stripped of spaces, split on commas and
 * paired up by position into the cash fraction map the trader uses for starting positions and for
 * choosing which instruments to trade.
 */
namespace welvoro.engine.com.agents.random;
using welvoro.engine.com.agents.helpers;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;
using C5;
using MathNet.Numerics;

public class RandomTrader_ExternalConfig : IAgentConfig
{
    long _matchingMarketId;
    string _name;
    string _matchingMarketName;
    List<string> _subcriberIDs;
    AMLatencySettings _latencySettings;
    bool _applyAgentLatency;
    public List<string> InstrumentSymbols;
    public int Lookback;
    public double weibullScale;
    public double weibullShape;
    public double PriceSTDev;
    public double ReversionFraction;
    public double MaxTradeFraction { get; set; }
    public double InitialAgentCash { get; set; }
    public bool LogOnHeartBeat { get; set; }
    public bool InitializePositionOnFirstPrice { get; set; } = true;
    public Dictionary<string, double> InitialPctAllocationToStock { get; set; }
	/// <summary>
	/// Fixed behaviour flags; none of them is read from the external table.
	/// </summary>
	bool _handlePassiveOnSet = true;
	bool _baseLogger = true;
	bool _useBatchPassives = true;
	bool _isStandardAgent = true;
	Random _random = new Random();

    /// <summary>
    /// Construct a new Config
    /// </summary>
    /// <param name="matchingMarketName">Name of the matching market</param>
    /// <param name="matchingMarketId">Id of the matching market</param>
    /// <param name="subcriberIDs">List of ids of subscribers</param>
    /// <param name="externalConfig">Config from reading in external csv</param>
    public RandomTrader_ExternalConfig(string matchingMarketName, long matchingMarketId, List<string> subcriberIDs, Dictionary<string, string> externalConfig)
    {
        _name = externalConfig["name"];
        _matchingMarketName = matchingMarketName;
        _matchingMarketId = matchingMarketId;
        _subcriberIDs = subcriberIDs;

        weibullScale = Convert.ToDouble(externalConfig["weibullScale"]);
        weibullShape = Convert.ToDouble(externalConfig["weibullShape"]);
        InitialAgentCash = Convert.ToDouble(externalConfig["initialCash"]);
        MaxTradeFraction = Convert.ToDouble(externalConfig["tradingFraction"]);
        Lookback = Convert.ToInt32(externalConfig["lookback"]);
        // Spaces are removed before splitting, so "A, B" becomes the symbols A and B.
        InstrumentSymbols = externalConfig["instrumentSymbols"].Replace(" ", string.Empty).Split(",").ToList();
        ReversionFraction = Convert.ToDouble(externalConfig["reversionFraction"]);
        // Latency comes from a Gaussian distribution built from the same table and the market id.
        _latencySettings = AgentLatencyDistribution.MakeGaussianLatencyDistribution(externalConfig, _matchingMarketId);

        var allocations = externalConfig["pctAllocation"].Replace(" ", string.Empty).Split(",").Select(x => Convert.ToDouble(x)).ToList();

        // Zip pairs symbols and allocations by position and stops at the shorter list, so extra
        // entries on either side are dropped; a repeated symbol makes ToDictionary throw.
        InitialPctAllocationToStock = InstrumentSymbols.Zip(allocations, (k,v) => new { k, v }).ToDictionary(x => x.k, x => x.v);
        
    }

    public long MatchingMarketID => _matchingMarketId;

    public string Name => _name;

    public string MatchingMarketName => _matchingMarketName;

    public bool HandlePassiveOnSet => _handlePassiveOnSet;

    public bool AllowBatchPassives => _useBatchPassives;

    public bool IsStandardAgent => _isStandardAgent;

    public List<string> SubcriberIDs => _subcriberIDs;

    public bool EnableVeryBasicLogging => _baseLogger;

    public AMLatencySettings LatencySettings => _latencySettings;

    /// <summary>
    /// Nothing in this class sets the flag, so it remains false.
    /// </summary>
    public bool ApplyAgentLatency => _applyAgentLatency;
}
