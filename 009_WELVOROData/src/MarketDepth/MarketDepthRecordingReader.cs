using App.Collections;
using WELVORO.Core.MarketData;
namespace WELVORO.Data.MarketDepth;
public sealed class MarketDepthRecordingReader : IDisposable
{
    public static MarketDepthRecordingReader? Open(string path, long? lengthLimit = null) => throw null!;
    public MarketDepthRecordingHeader Header => throw null!;
    public long ValidLength => 0;
    public long RecordCount => 0;
    public DateTime? FirstTimestampUtc => null;
    public DateTime? LastTimestampUtc => null;
    public List<MarketDepthBlockInfo> Blocks => throw null!;
    public IEnumerable<MarketDepthRecordingEvent> ReadEvents(DateTime? fromUtc, DateTime? toUtc) => throw null!;
    internal IEnumerable<DepthSnapshot> ReadBookRange(long from, long to, int levels, DepthState state) => throw null!;
    public (DateTime Start, DateTime End)? GetTimestampRangeUtc() => null;
    internal static MarketDepthSnapshot ScanBlocks(Stream stream, string path, long headerLength, long length, bool x) => throw null!;
    internal static bool SeekBlockMagic(Stream stream, long from, long end) => false;
    public void Dispose() {}
}
