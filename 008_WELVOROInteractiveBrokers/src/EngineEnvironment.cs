namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Environment variables the Interactive Brokers transports read.
/// </summary>
internal static class EngineEnvironment
{
    /// <summary>
    /// Path of the TWS API assembly, used when the configuration names none.
    /// </summary>
    public const string TwsApiAssemblyPath = "WELVORO_TWS_API_ASSEMBLY";
}
