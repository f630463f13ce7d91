/*
 * Carries the settings for the price seeding agent: its name, the matching market it attaches to,
 * subscriber ids and the one symbol it quotes. Passive handling, batch passives, standard agent
 * and basic logging are fixed to true, while latency settings and the apply-latency flag stay at
 * their defaults because nothing here assigns them.
 */
namespace welvoro.engine.com.agents.priceseed;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;
public class PriceSeedAgent_SimpleConfig : IAgentConfig
{

    long _matchingMarketId;
    string _name;
    string _matchingMarketName;
    
    /// <summary>
    /// Public field read by the agent at start; it must equal the instrument symbol exactly for any
    /// handler to act.
    /// </summary>
    public string Symbol;
    bool _handlePassiveOnSet = true;
    bool _baseLogger = true;
    bool _useBatchPassives = true;
    bool _isStandardAgent = true;
    List<string> _subcriberIDs;
    AMLatencySettings _latencySettings;
    bool _applyAgentLatency;

    public PriceSeedAgent_SimpleConfig(string name, string matchingMarketName, long matchingMarketId, List<string> subcriberIDs, string symbol)
    {
        _name = name; ;
        _matchingMarketName = matchingMarketName;
        _matchingMarketId = matchingMarketId;
        _subcriberIDs = subcriberIDs;
        Symbol = symbol;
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

    public bool ApplyAgentLatency => _applyAgentLatency;
}
