using System.Runtime.InteropServices;

/// <summary>
/// The halves of the download host's helper classes (Program.28, .29) that no file holds: the
/// cTrader job's error lines, the Massive job's final capture and the host's SIGTERM handling.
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

    private sealed partial class SignalShutdownHandler
    {
        /// <summary>SIGTERM stops the host gracefully instead of ending the process at once.</summary>
        private void HandlePosixSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            Owner.App.Lifetime.StopApplication();
        }
    }
}
