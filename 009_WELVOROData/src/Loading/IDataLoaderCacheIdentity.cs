namespace WELVORO.Data.Loading;

/// <summary>Identifies stored market data independently of object instances.</summary>
public interface IDataLoaderCacheIdentity
{
    /// <summary>Gets the stable identity stored with cached data.</summary>
    string CacheIdentity
    {
        // Must not derive from object identity or per-instance state.
        get;
    }
}
