namespace welvoro.model.api.com.financial.securities.enums
{
    /// <summary>
    /// Matching is run by the engine's matcher; Historical is replayed from data.
    /// </summary>
    public enum InstrumentTypeEnum
    {
        Matching,
        Historical
    }
}
