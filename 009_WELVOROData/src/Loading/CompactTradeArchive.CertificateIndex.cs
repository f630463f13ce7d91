namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    /// <summary>A record's field values and the column offsets by name that locate them.</summary>
    private struct CertificateIndex
    {
        public Dictionary<string, int> OffsetsByName;
        public string[] Names;
    }

    /// <summary>A CSV row's fields and the header offsets by name that locate them.</summary>
    private struct ParseContext
    {
        public Dictionary<string, int> OffsetsByName;
        public string[] Names;
    }
}
