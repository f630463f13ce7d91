namespace welvoro.core.com.market.matching.engine
{
    /// <summary>
    /// Declares no matching rule of its own.
    /// </summary>
    public class MatchingEngineFastFIFO : MatchingEngineFast
    {
        public MatchingEngineFastFIFO
        (
            MatchingEngineMarket  parentMarket,
            MatchingEngineConfig  config
        ) : base(parentMarket, config)
        {
        }
    }   
}
