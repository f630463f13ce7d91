namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    /// <summary>
    /// The reader of the stored archive and the writer of the merged one, and how many stored
    /// records have been read so far.
    /// </summary>
    private struct CacheFileHandles
    {
        public BinaryReader Reader;
        public BinaryWriter Writer;
        public uint Offset;
    }
}
