using System.Threading.Tasks;

namespace WELVORO.Data.Loading;

/// <summary>
/// Manages the lifetime of transient data-preparation workers admitted by a shared service.
/// </summary>
/// <remarks>
/// Data loaders can serve several acquisitions concurrently. Session-scoped consumers use these
/// methods to drain and release that service-level capacity around session transitions without
/// disposing the loader or losing durable cache state.
/// </remarks>
public interface IDataLoaderPreparationLifetime
{
    /// <summary>
    /// Waits until acquisition and workers that were already admitted have completed,
    /// including pending data-preparation notifications.
    /// </summary>
    Task WaitForDataPreparationIdleAsync();

    /// <summary>
    /// Invalidates the current preparation lifetime once no detailed-progress workers are
    /// active. The service can accept a different new lifetime afterwards.
    /// </summary>
    Task EndDataPreparationLifetimeAsync();
}
