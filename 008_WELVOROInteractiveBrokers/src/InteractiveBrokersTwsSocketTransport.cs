/*
 * Keeps at most one TCP session to a TWS API endpoint. Connect checks its arguments, closes any
 * earlier session, opens the socket, writes the preamble, reads the server's version frame and
 * checks its range, sends a start message, and then hands the stream to a background reader
 * thread. A generation counter links every socket, reader loop and dispatched event to the
 * connection attempt that created it. Work from an attempt that has been replaced stops rather
 * than touching newer state. The shared fields are swapped under sendLock, and sockets are always
 * disposed outside that lock.
 */
using System.Net.Sockets;
using System.Globalization;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// TWS API native socket transport.
///
/// It owns the TWS API socket, handshake, builds IB's grouped-field framed
/// messages, and surfaces responses/errors as callback tuples.
/// </summary>
public sealed partial class InteractiveBrokersTwsSocketTransport : IInteractiveBrokersTwsTransport, IDisposable
{
    /// <summary>
    /// Inclusive bounds applied to the first handshake field in Connect; a server reporting 156 or
    /// 201 is rejected with an IOException and the attempt's socket is released.
    /// </summary>
    internal const int MinServerVersion = 157;
    internal const int MaxServerVersion = 200;
    private const int ServerFlagBit24 = 16 * 1024 * 1024;
    private const int MessageCode158 = 158;
    private const int MessageCode160 = 160;
    private const int MessageCode162 = 162;
    private const int MessageCode163 = 163;
    private const int ServerVersion164 = 164;
    private const int ServerVersion166 = 166;
    private const int MessageCode169 = 169;
    private const int ServerVersion170 = 170;
    private const int ContractDetailsVersion = 176;
    private const int ServerVersion177 = 177;
    private const int MessageCode178 = 178;
    private const int HistoricalDataCode = 179;
    private const int MessageCode182 = 182;
    private const int ServerVersion183 = 183;
    private const int ServerVersion184 = 184;
    private const int MessageCode185 = 185;
    private const int MessageCode186 = 186;
    private const int MessageCode187 = 187;
    private const int ServerVersion189 = 189;
    private const int FractionalPositionsVersion = 190;
    private const int MessageCode192 = 192;
    private const int MarketDataCode = 193;
    private const int ExtendedFieldsVersion = 194;
    private const int ServerVersion195 = 195;
    private const int MessageCode196 = 196;
    private const int ServerVersion198 = 198;
    private const int ServerVersion199 = 199;
    private const int MessageCode200 = 200;

    private static readonly byte[] ApiPrefixBytes;
    private static readonly byte[] MessageSuffix;

    /// <summary>
    /// Incremented by every Connect and Disconnect; any attempt or reader loop still holding an
    /// older value treats itself as stale and stops touching shared state.
    /// </summary>
    private long activeGeneration;
    private TcpClient? client;
    private NetworkStream? stream;
    private Thread? readerThread;
    /// <summary>
    /// These two are written under sendLock but marked volatile so IsConnected and ServerVersion
    /// can be read from other threads without taking the lock.
    /// </summary>
    private volatile int serverVersion;
    private volatile bool connectionActive;
    private bool disposed;
    /// <summary>
    /// Backing delegate for the Callback event, updated without locks by the accessors below.
    /// </summary>
    private Action<string, object[]>? callbackHandler;

    private const int MessageCode1A = 1;
    private const int MessageCode2A = 2;
    private const int MessageCode3A = 3;
    private const int MessageCode4A = 4;
    private const int MessageCode5A = 5;
    private const int MessageCode9A = 9;
    private const int MessageCode10 = 10;
    private const int MarketDataFieldCount = 11;
    private const int MessageCode15 = 15;
    private const int MessageCode17A = 17;
    private const int ClientVersionMinimum = 45;
    private const int MessageCode46 = 46;
    private const int MessageCode49A = 49;
    private const int MessageCode52 = 52;
    private const int MessageCode53 = 53;
    private const int MessageCode55 = 55;
    private const int MessageCode57 = 57;
    private const int MessageCode58 = 58;
    private const int MessageCode59A = 59;
    private const int MessageCode63A = 63;
    private const int ClientFieldLimit = 64;
    private const int MessageCode71A = 71;
    private const int MessageCode72 = 72;
    private const int MessageCode73 = 73;
    private const int MessageCode74A = 74;
    private const int MessageCode79 = 79;
    private const int MessageCode81A = 81;
    private const int MessageCode93A = 93;
    private const int MessageCode94A = 94;
    private const int ConnectionTimeoutCode = 95;
    private const int MessageCode99A = 99;
    private const int MessageCode100 = 100;
    private const int MessageCode101 = 101;
    private const int MessageCode102 = 102;
    private const int MessageCode108 = 108;
    private const int MessageCode109 = 109;
    private const int MessageCode0 = 0;
    private const int MessageCode1B = 1;
    private const int MessageCode2B = 2;
    private const int MessageCode3B = 3;
    private const int MessageCode4B = 4;
    private const int MessageCode5B = 5;
    private const int MessageCode66 = 66;
    private const int MessageCode67 = 67;
    private const int MessageCode68 = 68;
    private const int MarketDataTypeCode = 69;
    private const int FrozenMarketDataCode = 70;
    private const int MessageCode71B = 71;
    private const int MessageCode1C = 1;
    private const int MessageCode2C = 2;
    private const int MessageCode3C = 3;
    private const int MessageCode4C = 4;
    private const int MessageCode5C = 5;
    private const int MessageCode7 = 7;
    private const int MessageCode8 = 8;
    private const int MessageCode9B = 9;
    private const int InitialBufferCapacity = 16;
    private const int MessageCode17B = 17;
    private const int HistoricalDataMessageId = 20;
    private const int MessageCode25 = 25;
    private const int MessageCode49B = 49;
    private const int MessageCode59B = 59;
    private const int MessageCode62 = 62;
    private const int MessageCode63B = 63;
    private const int MessageCode71C = 71;
    private const int MessageCode74B = 74;
    private const int MessageCode75 = 75;
    private const int MessageCode76 = 76;
    private const int MessageCode77 = 77;
    private const int MessageCode81B = 81;
    private const int MessageCode91 = 91;
    private const int MessageCode92 = 92;
    private const int MessageCode93B = 93;
    private const int MessageCode94B = 94;
    private const int MessageCode95B = 95;
    private const int MessageCode97 = 97;
    private const int MessageCode98 = 98;
    private const int MessageCode99B = 99;

    public event Action<string, object[]>? Callback
    {
        // Compare-and-swap loop: it combines the handler with a snapshot and publishes only if no
        // other thread replaced the field in the meantime. Otherwise it retries with the observed
        // value, so concurrent subscriptions never overwrite each other.
        add
        {
            var current = callbackHandler;
            while (true)
            {
                var combined = (Action<string, object[]>?)Delegate.Combine(current, value);
                var observed = Interlocked.CompareExchange(ref callbackHandler, combined, current);
                if (ReferenceEquals(observed, current))
                {
                    return;
                }

                current = observed;
            }
        }
        // Same retry pattern as add; removing a handler that is absent leaves the delegate
        // unchanged, and removing the last one stores null.
        remove
        {
            var current = callbackHandler;
            while (true)
            {
                var reduced = (Action<string, object[]>?)Delegate.Remove(current, value);
                var observed = Interlocked.CompareExchange(ref callbackHandler, reduced, current);
                if (ReferenceEquals(observed, current))
                {
                    return;
                }

                current = observed;
            }
        }
    }

    /// <summary>
    /// True only between a completed handshake and the next Disconnect, reader-side reset or
    /// Dispose.
    /// </summary>
    public bool IsConnected => connectionActive && !disposed;

    /// <summary>Negotiated TWS API serverVersion. Zero before handshake completes.</summary>
    public int ServerVersion => serverVersion;

    /// <summary>
    /// Blocks the caller through the TCP connect, the preamble write and the first handshake frame;
    /// calling it while already connected replaces the existing session.
    /// </summary>
    public void Connect(string host, int port, int clientId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("TWS host is required.", nameof(host));
        }

        if (port <= 0 || port > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "TWS port must be between 1 and 65535.");
        }

        // Closing the previous session first also bumps the generation, so the old reader thread
        // stops acting on shared state.
        Disconnect();

        // This value identifies the attempt; any concurrent Connect or Disconnect increments the
        // counter, and the later staleness checks then abort this attempt.
        var generation = Interlocked.Increment(ref activeGeneration);
        var nextClient = new TcpClient
        {
            NoDelay = true,
        };

        // Publishing the client under the lock lets a concurrent Disconnect find and dispose it,
        // which interrupts a Connect or read that is blocked on it.
        lock (sendLock)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (generation != activeGeneration)
            {
                nextClient.Dispose();
                throw new IOException("TWS connection was cancelled before it started.");
            }

            client = nextClient;
        }

        try
        {
            nextClient.Connect(host.Trim(), port);
            // Checked again after each blocking step because Disconnect or Dispose may have run
            // while this thread was waiting.
            ThrowIfStale(generation);

            var nextStream = nextClient.GetStream();
            WritePreamble(nextStream);

            var raw = ReadFrame(nextStream);
            if (raw == null)
            {
                throw new IOException($"TWS closed the connection before the API handshake completed at {host}:{port}.");
            }

            // The first null-terminated field must parse as an invariant-culture integer; "176"
            // passes, while an empty field list or "abc" fails the handshake.
            var handshake = SplitNullTerminatedFields(raw);
            if (handshake.Length == 0)
            {
                throw new IOException("TWS returned an invalid API handshake.");
            }

            if (!int.TryParse(handshake[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var negotiatedVersion))
            {
                throw new IOException("TWS returned an invalid API handshake.");
            }

            if (negotiatedVersion < MinServerVersion || negotiatedVersion > MaxServerVersion)
            {
                throw new IOException($"TWS serverVersion {negotiatedVersion} is outside the supported range {MinServerVersion}..{MaxServerVersion}.");
            }

            ThrowIfStale(generation);
            // The start message has four fields: two fixed integers, the caller's clientId and an
            // empty string. It is sent before the reader thread exists.
            var startApi = new MessageWriter();
            startApi.WriteInt(71);
            startApi.WriteInt(2);
            startApi.WriteInt(clientId);
            startApi.WriteString("");
            WriteFrame(nextStream, startApi.ToBytes());

            // The reader captures this attempt's stream, generation and negotiated version instead
            // of reading the fields, so it keeps using consistent values after Disconnect clears
            // them.
            var nextThread = new Thread(() => ReadMessages(nextStream, generation, negotiatedVersion))
            {
                IsBackground = true,
                Name = "WELVORO.TwsApi.Reader",
            };

            // After a final staleness check, the thread is started and the connection becomes
            // visible in one step under the lock. If the check fails, the thread is never started
            // and the catch below releases the socket.
            lock (sendLock)
            {
                if (disposed || generation != activeGeneration)
                {
                    throw new IOException("TWS connection was cancelled before the API handshake completed.");
                }

                stream = nextStream;
                readerThread = nextThread;
                nextThread.Start();
                serverVersion = negotiatedVersion;
                connectionActive = true;
            }
        }
        catch (Exception ex)
        {
            // Every failure releases this attempt's client. IO, disposal and argument exceptions
            // propagate unchanged, while others, such as a SocketException from the connect, are
            // wrapped in an IOException naming the host and port.
            ReleaseClient(nextClient, generation);
            if (ex is IOException or ObjectDisposedException or ArgumentException)
            {
                throw;
            }

            throw new IOException($"TWS API handshake failed for {host}:{port}. {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Can be called repeatedly; with nothing connected it only increments the generation and
    /// clears already-empty fields.
    /// </summary>
    public void Disconnect()
    {
        NetworkStream? streamToDispose;
        TcpClient? clientToDispose;
        Thread? threadToJoin;
        // Incrementing before taking the lock makes an in-flight Connect or reader loop stale
        // before its state is cleared.
        Interlocked.Increment(ref activeGeneration);

        lock (sendLock)
        {
            clientToDispose = client;
            streamToDispose = stream;
            threadToJoin = readerThread;
            client = null;
            stream = null;
            readerThread = null;
            connectionActive = false;
            serverVersion = 0;
        }

        // Disposing the stream unblocks the reader's pending read. The join is capped at two
        // seconds and skipped when Disconnect runs on the reader thread itself, for instance from
        // a handler invoked during decoding, since a thread cannot wait for itself.
        DisposeQuietly(streamToDispose);
        DisposeQuietly(clientToDispose);
        if (threadToJoin != null && threadToJoin != Thread.CurrentThread)
        {
            threadToJoin.Join(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>
    /// Setting the flag under the lock lets only the first call go on to Disconnect, and it makes a
    /// Connect racing with it fail its checks inside the lock.
    /// </summary>
    public void Dispose()
    {
        lock (sendLock)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        Disconnect();
    }

    /// <summary>
    /// Runs on the reader thread until the generation changes, the peer closes (ReadFrame returns
    /// null) or an exception escapes; frames that split into no fields are skipped.
    /// </summary>
    private void ReadMessages(NetworkStream currentStream, long generation, int version)
    {
        try
        {
            while (generation == Interlocked.Read(ref activeGeneration))
            {
                var raw = ReadFrame(currentStream);
                if (raw == null)
                {
                    break;
                }

                var fields = SplitNullTerminatedFields(raw);
                if (fields.Length > 0)
                {
                    DecodeMessage(fields, version, generation);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are reported only while this loop owns the current generation, so an
            // exception caused by Disconnect disposing the stream produces no event.
            if (generation == Interlocked.Read(ref activeGeneration))
            {
                ResetConnection(generation);
                DispatchMessage(generation, EngineProtocol.Events.TransportError, new object[] { ex });
            }
        }
        finally
        {
            // ResetConnection does not increment the generation, so after an error this still
            // matches and ConnectionClosed follows TransportError, unless a handler changed the
            // generation meanwhile; a normal close produces only ConnectionClosed.
            if (generation == Interlocked.Read(ref activeGeneration))
            {
                ResetConnection(generation);
                DispatchMessage(generation, EngineProtocol.Events.ConnectionClosed, Array.Empty<object>());
            }
        }
    }

    /// <summary>
    /// Clears shared state only for the current generation, so a late reader cannot wipe out a
    /// newer session; unlike Disconnect, it neither increments the generation nor joins a thread.
    /// </summary>
    private void ResetConnection(long generation)
    {
        TcpClient? clientToDispose;
        NetworkStream? streamToDispose;
        lock (sendLock)
        {
            if (generation != activeGeneration)
            {
                return;
            }

            clientToDispose = client;
            streamToDispose = stream;
            client = null;
            stream = null;
            readerThread = null;
            connectionActive = false;
            serverVersion = 0;
        }

        DisposeQuietly(streamToDispose);
        DisposeQuietly(clientToDispose);
    }

    /// <summary>
    /// Undoes a failed Connect: the shared fields are cleared only if no newer attempt has taken
    /// over, but the attempted client is disposed in every case.
    /// </summary>
    private void ReleaseClient(TcpClient attemptedClient, long generation)
    {
        lock (sendLock)
        {
            if (generation == activeGeneration)
            {
                if (ReferenceEquals(client, attemptedClient))
                {
                    client = null;
                }

                stream = null;
                connectionActive = false;
                serverVersion = 0;
            }
        }

        DisposeQuietly(attemptedClient);
    }

    /// <summary>
    /// The IOException thrown here reaches Connect's catch, which releases the client and rethrows
    /// it unchanged.
    /// </summary>
    private void ThrowIfStale(long generation)
    {
        if (disposed || generation != Interlocked.Read(ref activeGeneration))
        {
            throw new IOException("TWS connection generation is stale.");
        }
    }
}
