using welvoro.collections.wrappers;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.api.com.playback
{
    /// <summary>
    /// Pull-based data source; a null GetNextTimestamp marks the end of the data.
    /// </summary>
    public interface IMDReader
    {
        long? GetNextTimestamp();
        TimestampedData<IInstrument> GetNextTimestampedData();

        /// <summary>
        ///  Detects whether or not the MDReader is live.
        /// </summary>
        bool IsLive { get; set; }
    }
}
