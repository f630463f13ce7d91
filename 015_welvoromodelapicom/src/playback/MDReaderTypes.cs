namespace welvoro.model.api.com.playback
{
    /// <summary>
    /// Selects the parser that CreateMDReader uses for a file.
    /// </summary>
    public enum MDReaderTypes
    {
        OneTickCloud_Book10,
        OneTickCloud_TAQ_Trades,
        EconomicNumbers
    }
}
