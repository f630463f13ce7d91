namespace welvoro.model.api.com.config.parent
{
    /// <summary>
    /// Identity of a market's configuration; the matching and replay market configs extend it.
    /// </summary>
    public interface IMarketConfig : IAMConfig
    {
    }
}
