/*
 * Collects the string names that the TWS transport looks up by reflection, together with the
 * callback names it raises, so each name is spelled in one place.
 */
namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Names the reflection transport calls on the TWS API assembly it loads, and the callback names
/// it raises itself.
/// </summary>
internal static class EngineProtocol
{
    /// <summary>
    /// These names are resolved by reflection against the loaded assembly, so the compiler cannot
    /// check them.
    /// </summary>
    internal static class Tws
    {
        public const string EClientEConnect = "eConnect";
        public const string EClientIsConnected = "IsConnected";
        public const string EClientServerVersion = "ServerVersion";
        public const string EReaderStart = "Start";
        public const string WaitForSignal = "waitForSignal";
        public const string StartReading = "processMsgs";
        public const string SetConnected = "eDisconnect";
        public const string SignalMethod = "issueSignal";
        public const string ReaderThreadName = "TWS API reader";
        public const string AssemblyExtension = ".dll";
        public const string DecimalType = "System.Decimal";
        /// <summary>
        /// TryDecimalLong and ParseDecimal hold the same method name, used on the type that
        /// DecimalType names.
        /// </summary>
        public const string TryDecimalLong = "Parse";
        public const string ParseDecimal = "Parse";
    }

    internal static class Events
    {
        public const string TransportError = "error";
        public const string ConnectionClosed = "connectionClosed";
    }
}
