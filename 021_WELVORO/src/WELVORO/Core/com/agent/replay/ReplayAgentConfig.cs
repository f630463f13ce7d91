/*
 * Holds the settings for a replay agent behind IReplayAgentConfig. The constructor fixes the name,
 * matching market ID and replay market name. Every property is read-only, so all other values stay
 * at their field initialisers.
 */
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.latency;
using welvoro.model.com.agent.replay;

namespace welvoro.core.com.agent.replay;

public class ReplayAgentConfig : IReplayAgentConfig
{
    private long _matchingMarketId;
    private string _name;
    private string _replayMarketName;
    private List<string> _subcriberIDs;
    private string _matchingMarketName;
    private bool _baseLogger;
    /// <summary>
    /// No setter or constructor argument is shown for these fields, so they keep their initial
    /// values: AllowBatchPassives, IsStandardAgent and ApplyAgentLatency read false,
    /// LatencySettings reads null and HandlePassiveOnSet reads true.
    /// </summary>
    private bool _useBatchPassives = false;
    private bool _isStandardAgent = false;
    private AMLatencySettings _latencySettings = null;
    private bool _applyAgentLatency = false;
    private bool _handlePassiveOnSet = true;

    public ReplayAgentConfig(string name, long matchingMarketId, string replayMarketName)
    {
        _name = name;
        _matchingMarketId = matchingMarketId;
        _replayMarketName = replayMarketName;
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
    public string ReplayMarketName => _replayMarketName;
}
