namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Names of the TWS API that the TWS client matches: the callbacks a transport raises, a contract
/// field it reads, and the mutation kinds it records on its own order records.
/// </summary>
internal static class IBApi
{
    internal static class IncomingMessage
    {
        public const string MarketDataType = "marketDataType";
        public const string TickPrice = "tickPrice";
        public const string TickByTick = "tickByTickAllLast";
        public const string PnlSingle = "pnlSingle";
        public const string Position = "position";
        public const string PositionMulti = "positionMulti";
        public const string ExecDetails = "execDetails";
        public const string OrderStatus = "orderStatus";
        public const string OpenOrder = "openOrder";
        public const string CompletedOrder = "completedOrder";
        public const string ConnectionClosed = "connectionClosed";
        public const string Error = "error";
    }

    internal static class ContractField
    {
        public const string ContractId = "ConId";
    }

    internal static class Mutation
    {
        public static string Place => Resources.Messages.hm();
        public static string Modify => Resources.Messages.ho();
    }
}
