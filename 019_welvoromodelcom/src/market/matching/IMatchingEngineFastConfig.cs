namespace welvoro.model.com.market.matching
{
    /// <summary>
    /// Configuration for the fast engine, adding the shape parameter for price impact.
    /// </summary>
    public interface IMatchingEngineFastConfig : IMatchingEngineConfig
    {
        /// <summary>
        /// PIQExponent defines the function of the price impact and queue consumption curve
        /// </summary>
        double PIQExponent { get; }
    }
}
