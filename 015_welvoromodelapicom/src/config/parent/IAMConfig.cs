/*
 * Holds the name and matching-market id shared by agent configurations and market engine
 * configurations.
 */
namespace welvoro.model.api.com.config.parent
{
    public interface IAMConfig
    {

        long MatchingMarketID { get; }

        string Name { get; }

    }
}
