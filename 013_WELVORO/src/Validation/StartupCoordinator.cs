using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Validation;

/// <summary>Startup lines and host-control signals of the companion process. The launcher parses
/// <c>WELVORO-STARTUP alive</c> to detect readiness.</summary>
internal sealed partial class StartupCoordinator : IDisposable
{
    public const string EventNamePrefix = "WELVORO-STARTUP ";
    public const string AliveMessage = "alive";

    private const int MaxLineBytes = 1024;

    private readonly Stream _stream;
    private readonly TextWriter _console;
    private Timer? _aliveTimer;
    private bool _disposed;
    private readonly string _dataRoot;

    /// <summary>Name of the file that records whether companion access is granted.</summary>
    public const string CompanionAccessFileName = "companion-access.json";

    /// <summary>On Windows, registers a named stop signal for this process; setting it stops the host.
    /// Returns the registration, or null when no signal could be registered.</summary>
    public static IDisposable? StartWatching(IHostApplicationLifetime lifetime, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(lifetime);
        ArgumentNullException.ThrowIfNull(logger);

        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var name = StopEventName(Environment.ProcessId);
        try
        {
            // Manual reset and initially unset, so once set the signal stays set.
            var stop = new EventWaitHandle(false, EventResetMode.ManualReset, name, out var created);
            if (!created)
            {
                // The signal already exists. Leave it in place rather than replacing it.
                logger.LogWarning("Companion stop signal {Name} already exists; not replacing it.", name);
                // Closes only this process's handle; the existing signal stays open for its other
                // holders.
                stop.Dispose();
                return null;
            }

            // Runs the callback at most once and never on a timeout.
            var registration = ThreadPool.RegisterWaitForSingleObject(
                stop,
                (_, _) =>
                {
                    // Noted before StopApplication, so the reason is already set when stopping
                    // begins.
                    WELVORO.Api.Security.CustomerStopReason.Note("service-stop-signal");
                    lifetime.StopApplication();
                },
                state: null,
                millisecondsTimeOutInterval: Timeout.Infinite,
                executeOnlyOnce: true);
            // Disposing the result unregisters the wait and closes the signal.
            return new WaitRegistration(stop, registration);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            logger.LogWarning(exception, "Companion stop signal {Name} could not be registered.", name);
            return null;
        }
    }

    /// <summary>True when the access file in <paramref name="dataRoot"/> is a JSON object that marks the
    /// companion profile as active.</summary>
    public static bool IsCompanionAccessGranted(string dataRoot)
    {
        try
        {
            var path = Path.Combine(dataRoot, CompanionAccessFileName);
            if (!File.Exists(path))
            {
                return false;
            }

            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // Only a JSON true counts: "true" as a string, 1 or a missing property give false.
            return root.ValueKind == System.Text.Json.JsonValueKind.Object
                   && root.TryGetProperty("companion_profile", out var value)
                   && value.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // An unreadable file or malformed JSON counts as not granted, like a missing file.
            return false;
        }
    }

    /// <summary>Reads the input stream until it ends, then stops the host. A disposed stream ends the
    /// watch without stopping.</summary>
    private async Task WatchForDisconnectAsync(IHostApplicationLifetime lifetime)
    {
        ArgumentNullException.ThrowIfNull(lifetime);
        try
        {
            var buffer = new byte[64];
            // Bytes are discarded because only the end of the stream matters. With no token, only
            // end, error or disposal leaves the loop.
            while (await _stream.ReadAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false) != 0)
            {
            }
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // Reached on end of stream or an IOException, and both count as the host disconnecting.
        WELVORO.Api.Security.CustomerStopReason.Note("host-disconnected");
        lifetime.StopApplication();
    }

    private sealed class LineReader
    {
        public Stream Stream = null!;

        internal string ReadLine()
        {
            var bytes = new List<byte>(64);
            // Reads one byte at a time so nothing past the newline is taken from the stream.
            var buffer = new byte[1];
            while (true)
            {
                if (Stream.Read(buffer, 0, 1) == 0)
                {
                    // Bytes without a final newline are never returned as a line.
                    throw new InvalidOperationException("The stream ended before the line was complete.");
                }

                if (buffer[0] == (byte)'\n')
                {
                    break;
                }

                // Checked before adding, so up to 1024 bytes are accepted, the newline excluded
                // and a carriage return included.
                if (bytes.Count >= MaxLineBytes)
                {
                    throw new InvalidOperationException("The line exceeds the maximum length.");
                }

                bytes.Add(buffer[0]);
            }

            // Strips one trailing carriage return so CRLF and LF lines read alike.
            if (bytes.Count > 0 && bytes[bytes.Count - 1] == (byte)'\r')
            {
                bytes.RemoveAt(bytes.Count - 1);
            }

            return System.Text.Encoding.ASCII.GetString(bytes.ToArray());
        }
    }

    private sealed class WaitRegistration(EventWaitHandle stop, RegisteredWaitHandle registration) : IDisposable
    {
        public void Dispose()
        {
            // Unregisters first so the wait never refers to a disposed handle.
            registration.Unregister(null);
            stop.Dispose();
        }
    }
}
