/// <summary>
/// The download host's helper classes: the cTrader job's error lines and the Massive job's final
/// capture.
/// </summary>
public partial class Program
{
    private sealed partial class DownloadContext
    {
        /// <summary>One symbol's download error as the job's error text lists it: "symbol: error".</summary>
        private static string FormatKeyValueError(KeyValuePair<string, string> error) => error.Key + ": " + error.Value;
    }

    private sealed partial class MassiveBaselineCapture
    {
        /// <summary>
        /// Run as the download leaves its lane: the library's files as the job left them, under
        /// the same job id, so the job's results compare against its own writes.
        /// </summary>
        internal void RunFinalCapture()
        {
            try
            {
                DataLibrary.CaptureDownloadBaseline(JobId, Localization.Messages.Ff(), BaselineName, Symbols, null);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, Localization.Messages.dBN(), JobId);
            }
        }
    }
}
