using System.Runtime.InteropServices;

/// <summary>The download host's signal handler.</summary>
public partial class Program
{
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
