/*
 * Builds an agent's settings from a string-to-string map of external values, together with the
 * market name, market id and subscriber list passed in. The constructor looks up each required key
 * with the dictionary indexer, so a missing key throws KeyNotFoundException, and a value Convert
 * cannot parse throws FormatException. Latency settings come from the same map and the market id.
 * The passive-handling, batch-passive, standard-agent and latency flags are fixed at true and
 * exposed through the IAgentConfig and IAMConfig members.
 */
using welvoro.engine.com.agents.helpers;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;
using welvoro.model.api.com.config.parent;

namespace welvoro.engine.com.agents.intraday;

public class IntradayTrader_ExternalConfig : IAgentConfig, IAMConfig
{
    private long _matchingMarketId;
    private string _name;
    private string _matchingMarketName;
    private List<string> _subcriberIDs;
    private AMLatencySettings _latencySettings;

    public bool GetFlatOnClose { get; }
    public double InitialAgentCash { get; }
    public List<string> AgentSymbols { get; }
    public long TriggerSecs { get; }
    public int Lookback { get; }
    public (double, double) RangeStopMultiplier { get; }
    public double StopMultiplier { get; }
    public (double, double) RangeParameter { get; }
    public double Parameter { get; }

    /// <summary>
    /// These two are public mutable fields rather than get-only properties, so other code can
    /// change them after construction; the constructor always overwrites their initial values.
    /// </summary>
    public bool RecalcParamsOnLoss = false;
    public double ZeroInfoReversionFactor;
    private bool _handlePassiveOnSet = true;
    private bool _baseLogger = true;
    private bool _useBatchPassives = true;
    private bool _isStandardAgent = true;
    private bool _applyAgentLatency = true;

    public IntradayTrader_ExternalConfig(string matchingMarketName, long matchingMarketId, List<string> subcriberIDs, Dictionary<string, string> externalConfig)
    {
        _name = externalConfig["name"];
        _matchingMarketName = matchingMarketName;
        _matchingMarketId = matchingMarketId;
        _subcriberIDs = subcriberIDs;

        _latencySettings = AgentLatencyDistribution.MakeGaussianLatencyDistribution(externalConfig, _matchingMarketId);

        // Spaces are removed before splitting on commas, so "AAA, BBB" gives ["AAA", "BBB"]; an
        // empty value gives a list holding one empty string, not an empty list.
        AgentSymbols = externalConfig["agentSymbols"].Replace(" ", string.Empty).Split(",").ToList();
        // Convert parses with the current culture, so decimal separators in the map must match it.
        InitialAgentCash = Convert.ToDouble(externalConfig["initialCash"]);
        TriggerSecs = Convert.ToInt64(externalConfig["triggerSecs"]);
        Lookback = Convert.ToInt32(externalConfig["lookback"]);
        // Each range is stored as a (min, max) pair exactly as read; nothing checks that min <=
        // max or that StopMultiplier and Parameter fall inside their ranges.
        RangeStopMultiplier = (Convert.ToDouble(externalConfig["stopMultiplierMin"]), Convert.ToDouble(externalConfig["stopMultiplierMax"]));
        StopMultiplier = Convert.ToDouble(externalConfig["stopMultiplier"]);
        RangeParameter = (Convert.ToDouble(externalConfig["parameterMin"]), Convert.ToDouble(externalConfig["parameterMax"]));
        Parameter = Convert.ToDouble(externalConfig["parameter"]);
        RecalcParamsOnLoss = Convert.ToBoolean(externalConfig["recalcOnLoss"]);
        GetFlatOnClose = Convert.ToBoolean(externalConfig["getFlatOnClose"]);
        ZeroInfoReversionFactor = Convert.ToDouble(externalConfig["ziReversionFactor"]);
    }

    //IAgentConfig
    public long MatchingMarketID => _matchingMarketId;
    public string Name => _name;
    public string MatchingMarketName => _matchingMarketName;
    public bool HandlePassiveOnSet => _handlePassiveOnSet;
    public bool AllowBatchPassives => _useBatchPassives;
    public bool IsStandardAgent => _isStandardAgent;
    public List<string> SubcriberIDs => _subcriberIDs;
    /// <summary>
    /// This is the only member with a setter; it starts as true.
    /// </summary>
    public bool EnableVeryBasicLogging { get => _baseLogger; set => _baseLogger = value; }

    //IAMConfig
    public AMLatencySettings LatencySettings => _latencySettings;
    public bool ApplyAgentLatency => _applyAgentLatency;
}
