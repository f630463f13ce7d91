namespace welvoro.model.api.com.financial.securities.enums
{
    /// <summary>
    /// Matching is run by the engine's matcher; Historical is replayed from data.
    /// </summary>
    public enum InstrumentTypeEnum
    {
        Matching,
        Historical,
        // The matching engine's order-entry instruments, its event instrument among them, and
        // the replayed market-data instruments, which the replay agent takes as futures
        OrderEntry = Matching,
        Unknown = Matching,
        MarketData = Historical,
        FUTURE = Historical
    }
}
