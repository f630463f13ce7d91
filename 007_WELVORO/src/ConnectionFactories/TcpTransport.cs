/*
 * Runs one client connection for a length-prefixed protobuf protocol over TCP, with built-in TLS,
 * a caller-supplied stream wrapper, or plain TCP. ConnectAsync opens the socket, sets up the
 * stream, then starts two background loops that share the cancellation source `lifetime`. The
 * receive loop reads frames, publishes every envelope on `messages`, and also publishes spot,
 * execution and order-error events on their own subjects. The liveness loop sends keep-alives and
 * heartbeat probes, and declares the peer dead when a probe goes unanswered. Shutdown ends the
 * subjects and notifies error handlers once, and Dispose cancels the loops and releases the
 * socket.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Reactive.Subjects;
using WELVORO.CTrader.Api;
using App.Trading;
using Google.Protobuf;
using Localization;
using OpenAPI.Net.Helpers;

namespace ConnectionFactories;

internal sealed class TcpTransport : ICTraderConnection, IDisposable
{
    /// <summary>
    /// Set to 10 s in the static constructor. Used as the timer period when liveness is off, and as
    /// the outbound idle time after which a TLS connection sends a keep-alive.
    /// </summary>
    internal static readonly TimeSpan DefaultIdleCheckInterval;

    /// <summary>
    /// Set to 15 s. Once inbound silence reaches this, EvaluateInboundLiveness asks for a heartbeat
    /// probe.
    /// </summary>
    internal static readonly TimeSpan DefaultInboundIdleProbeAfter;

    /// <summary>
    /// Set to 10 s. A probe with no inbound activity for this long after it was sent leads to
    /// DeclareDead.
    /// </summary>
    internal static readonly TimeSpan DefaultLivenessProbeResponseDeadline;

    /// <summary>
    /// Set to 2 s. This is the liveness timer period when probe checking is enabled.
    /// </summary>
    internal static readonly TimeSpan DefaultLivenessCheckInterval;

    /// <summary>
    /// Set to 10 s. It caps only the TCP connect phase, not the TLS handshake that follows.
    /// </summary>
    internal static readonly TimeSpan MaxTlsHandshakeTimeout;

    /// <summary>
    /// Holds a single cipher suite. CreateSslOptions applies it only when running on Linux.
    /// </summary>
    private static readonly IReadOnlyList<TlsCipherSuite> linuxCipherSuites;

    private readonly string host;

    private readonly int port;

    private readonly TimeSpan connectionTimeout;

    private readonly bool useTls;

    private readonly RemoteCertificateValidationCallback certificateValidationCallback;

    /// <summary>
    /// When set, it replaces the built-in TLS setup, and ApplicationAuthenticatedOnConnect reports
    /// true.
    /// </summary>
    private readonly Func<Stream, CancellationToken, Task<Stream>>? establishStream;

    /// <summary>
    /// Carries every received envelope. The three typed subjects below carry only decoded events of
    /// their type.
    /// </summary>
    private readonly Subject<ProtoMessage> messages = new Subject<ProtoMessage>();

    private readonly Subject<ProtoOASpotEvent> spotEvents = new Subject<ProtoOASpotEvent>();

    private readonly Subject<ProtoOAExecutionEvent> executionEvents = new Subject<ProtoOAExecutionEvent>();

    private readonly Subject<ProtoOAOrderErrorEvent> orderErrorEvents = new Subject<ProtoOAOrderErrorEvent>();

    /// <summary>
    /// Cancelled by Shutdown and by Dispose. Both loops and every SendAsync observe its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

    /// <summary>
    /// Serializes whole frames, so the length prefix and body from two concurrent senders cannot
    /// interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

    private TcpClient? tcpClient;

    private Stream? stream;

    private Task? receiveTask;

    private Task? livenessTask;

    /// <summary>
    /// Updated after every frame written, including keep-alives. The liveness loop compares it
    /// against DefaultIdleCheckInterval.
    /// </summary>
    private DateTime lastSendUtc;

    private readonly TimeSpan inboundIdleProbeAfter;

    private readonly TimeSpan livenessProbeResponseDeadline;

    private readonly TimeSpan livenessCheckInterval;

    private readonly bool enableLiveness;

    /// <summary>
    /// Wall-clock UTC ticks, where 0 means nothing has been received yet.
    /// </summary>
    private long lastInboundUtcTicks;

    /// <summary>
    /// Milliseconds from Environment.TickCount64. This clock is monotonic, so the liveness
    /// arithmetic is unaffected by changes to the system clock.
    /// </summary>
    private long lastActivityTicks;

    /// <summary>
    /// Zero means no probe is outstanding.
    /// </summary>
    private long probeSentTicks;

    /// <summary>
    /// Nonzero only while the receive loop is handing a frame to subscribers.
    /// </summary>
    private long dispatchStartedTicks;

    private long keepAliveCounter;

    /// <summary>
    /// Integer one-shot flags set with Interlocked.Exchange, so the first caller wins and later
    /// callers return early.
    /// </summary>
    private int disposed;

    private int faulted;

    private Action<Exception>? errorHandlers;

    internal static IReadOnlyList<TlsCipherSuite> CTraderLinuxCipherSuites => linuxCipherSuites;

    /// <summary>
    /// Adds a handler without a lock. If another thread replaced the delegate between the read and
    /// CompareExchange, the returned value differs and the combine is retried against it.
    /// Subscribing the same handler twice makes it run twice.
    /// </summary>
    public void SubscribeErrors(Action<Exception> value)
    {
        Action<Exception>? action = errorHandlers;
        while (true)
        {
            Action<Exception>? previous = action;
            Action<Exception>? combined = (Action<Exception>)Delegate.Combine(previous, value);
            action = Interlocked.CompareExchange(ref errorHandlers, combined, previous);
            if ((object?)action == previous)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Uses the same compare-and-swap retry as SubscribeErrors. Delegate.Remove drops the last
    /// matching entry, leaves the delegate unchanged when the handler is absent, and yields null
    /// when the list empties.
    /// </summary>
    public void UnsubscribeErrors(Action<Exception> value)
    {
        Action<Exception>? action = errorHandlers;
        while (true)
        {
            Action<Exception>? previous = action;
            Action<Exception>? remaining = (Action<Exception>?)Delegate.Remove(previous, value);
            action = Interlocked.CompareExchange(ref errorHandlers, remaining, previous);
            if ((object?)action == previous)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns null until the first byte arrives, because the field stays 0 until then.
    /// </summary>
    public DateTime? LastInboundUtc
    {
        get
        {
            DateTime? result = null;
            long value = Interlocked.Read(in lastInboundUtcTicks);
            if (value != 0L)
            {
                return new DateTime(value, DateTimeKind.Utc);
            }
            return result;
        }
    }

    /// <summary>
    /// True only after ConnectAsync has assigned the stream, and before Shutdown or Dispose.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            if (Volatile.Read(in disposed) != 0)
            {
                return false;
            }
            if (Volatile.Read(in stream) != null)
            {
                return Volatile.Read(in faulted) == 0;
            }
            return false;
        }
    }

    public bool ApplicationAuthenticatedOnConnect => establishStream != null;

    /// <summary>
    /// Turns liveness probing on exactly when TLS is on, using the default timings.
    /// </summary>
    public TcpTransport(string host, int port, TimeSpan connectionTimeout, bool useTls, RemoteCertificateValidationCallback? remoteCertificateValidationCallback = null)
        : this(host, port, connectionTimeout, useTls, useTls, DefaultInboundIdleProbeAfter, DefaultLivenessProbeResponseDeadline, DefaultLivenessCheckInterval, remoteCertificateValidationCallback)
    {
    }

    /// <summary>
    /// Sets useTls to true, so besides calling the wrapper this transport also sends keep-alives
    /// and runs probe checking.
    /// </summary>
    internal TcpTransport(string host, int port, TimeSpan connectionTimeout, Func<Stream, CancellationToken, Task<Stream>> establishStream)
        : this(host, port, connectionTimeout, useTls: true, enableLiveness: true, DefaultInboundIdleProbeAfter, DefaultLivenessProbeResponseDeadline, DefaultLivenessCheckInterval, (RemoteCertificateValidationCallback?)null)
    {
        this.establishStream = establishStream;
    }

    internal TcpTransport(string host, int port, TimeSpan connectionTimeout, bool useTls, bool enableLiveness, TimeSpan inboundIdleProbeAfter, TimeSpan livenessProbeResponseDeadline, TimeSpan livenessCheckInterval, RemoteCertificateValidationCallback? remoteCertificateValidationCallback = null)
    {
        this.host = host;
        this.port = port;
        this.connectionTimeout = connectionTimeout;
        this.useTls = useTls;
        // The callback may be null. ConnectAsync checks for null before applying it.
        this.certificateValidationCallback = remoteCertificateValidationCallback!;
        this.inboundIdleProbeAfter = inboundIdleProbeAfter;
        this.livenessProbeResponseDeadline = livenessProbeResponseDeadline;
        this.livenessCheckInterval = livenessCheckInterval;
        this.enableLiveness = enableLiveness;
    }

    /// <summary>
    /// `timeout` bounds the whole connect-plus-handshake budget. The inner token also caps the TCP
    /// connect at MaxTlsHandshakeTimeout.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ctValue)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ctValue);
        ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
        timeout.CancelAfter(connectionTimeout);
        tcpClient = new TcpClient();
        using (CancellationTokenSource connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
        {
            // Example: with a 30 s connectionTimeout, the connect is cut off at 10 s, while the
            // handshake may use whatever is left of the 30 s.
            connectTimeout.CancelAfter((connectionTimeout < MaxTlsHandshakeTimeout) ? connectionTimeout : MaxTlsHandshakeTimeout);
            try
            {
                await tcpClient.ConnectAsync(host, port, connectTimeout.Token);
            }
            catch (OperationCanceledException) when (connectTimeout.IsCancellationRequested && !ctValue.IsCancellationRequested)
            {
                // Turns an internal connect timeout into a SocketException. Cancellation by the
                // caller still surfaces as OperationCanceledException.
                throw new SocketException(10060);
            }
        }
        Stream connection = tcpClient.GetStream();
        if (establishStream != null)
        {
            try
            {
                connection = await establishStream(connection, timeout.Token);
            }
            catch
            {
                // Releases the socket when the wrapper fails, so the failed connect leaves no open
                // client.
                TcpClient? client = Interlocked.Exchange(ref tcpClient, null);
                if (client != null)
                {
                    client.Dispose();
                }
                throw;
            }
        }
        else if (useTls)
        {
            SslStream sslStream = new SslStream(connection, false);
            SslClientAuthenticationOptions options = CreateSslOptions(host);
            if (certificateValidationCallback != null)
            {
                options.RemoteCertificateValidationCallback = certificateValidationCallback;
            }
            await sslStream.AuthenticateAsClientAsync(options, timeout.Token);
            connection = sslStream;
        }
        // The stream is assigned only after the handshake, and this is what makes IsConnected true
        // and lets sends go through.
        stream = connection;
        lastSendUtc = DateTime.UtcNow;
        // Seeds the activity clock. Without it, lastActivityTicks would be 0 and the first
        // liveness tick would see huge silence and probe at once.
        MarkInboundActivity();
        // Passing CancellationToken.None guarantees the loop starts. Its exit is governed by the
        // lifetime token it reads internally.
        receiveTask = Task.Run(RunReceiveLoop, CancellationToken.None);
        // Starts the liveness loop whenever TLS keep-alives or probe checking is needed.
        if (useTls || enableLiveness)
        {
            livenessTask = Task.Run(RunLivenessLoop, CancellationToken.None);
        }
    }

    /// <summary>
    /// Limits the protocol to TLS 1.2 and skips the revocation check. Only on Linux does it narrow
    /// the ciphers to the listed suite; elsewhere a null policy keeps the OS defaults.
    /// </summary>
    internal static SslClientAuthenticationOptions CreateSslOptions(string targetHost)
    {
        return new SslClientAuthenticationOptions
        {
            TargetHost = targetHost,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12,
            CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
            CipherSuitesPolicy = (OperatingSystem.IsLinux() ? new CipherSuitesPolicy(CTraderLinuxCipherSuites) : null)
        };
    }

    /// <summary>
    /// Returns the shared subject for the exact requested type, so all subscribers see the same hot
    /// stream and miss anything published before they subscribe. Any other type throws
    /// NotSupportedException.
    /// </summary>
    public IObservable<TMessage> ObserveMessages<TMessage>() where TMessage : class
    {
        Type typeFromHandle = typeof(TMessage);
        if (typeFromHandle == typeof(ProtoMessage))
        {
            return (IObservable<TMessage>)(object)messages;
        }
        if (typeFromHandle == typeof(ProtoOASpotEvent))
        {
            return (IObservable<TMessage>)(object)spotEvents;
        }
        if (typeFromHandle == typeof(ProtoOAExecutionEvent))
        {
            return (IObservable<TMessage>)(object)executionEvents;
        }
        if (typeFromHandle == typeof(ProtoOAOrderErrorEvent))
        {
            return (IObservable<TMessage>)(object)orderErrorEvents;
        }
        throw new NotSupportedException(StringTable.CachedString892() + typeof(TMessage).Name + StringTable.StringEntry101());
    }

    /// <summary>
    /// Wraps the payload in a ProtoMessage envelope. A cancellation caused by Shutdown (lifetime
    /// cancelled while not disposed) becomes a disconnected exception. I/O, socket and disposal
    /// errors first shut the transport down, then rethrow as disconnected.
    /// </summary>
    public async Task SendAsync(Google.Protobuf.IMessage payload, ProtoOAPayloadType payloadType, string clientMsgId)
    {
        if (!IsConnected)
        {
            throw new CTraderTransportDisconnectedException(StringTable.CachedString946());
        }
        ProtoMessage protoMessage = new ProtoMessage
        {
            ClientMsgId = clientMsgId,
            PayloadType = (uint)payloadType,
            Payload = payload.ToByteString()
        };
        try
        {
            await SendFrameAsync(protoMessage, lifetime.Token);
        }
        catch (OperationCanceledException ex) when (lifetime.IsCancellationRequested && Volatile.Read(in disposed) == 0)
        {
            throw new CTraderTransportDisconnectedException(StringTable.CachedString947(), ex);
        }
        catch (Exception ex2) when (ex2 is IOException || ex2 is SocketException || ex2 is ObjectDisposedException)
        {
            Shutdown(ex2);
            throw new CTraderTransportDisconnectedException(StringTable.CachedString948(), ex2);
        }
    }

    /// <summary>
    /// Takes a snapshot of the stream before waiting for the lock. The wait is cancellable, so a
    /// queued sender leaves once `lifetime` is cancelled.
    /// </summary>
    private async Task SendFrameAsync(ProtoMessage protoMessage, CancellationToken ct)
    {
        Stream? current = stream;
        if (current == null)
        {
            throw new InvalidOperationException(StringTable.CachedString946());
        }
        await sendLock.WaitAsync(ct);
        try
        {
            await WriteFrameAsync(current, protoMessage, ct);
            lastSendUtc = DateTime.UtcNow;
        }
        finally
        {
            sendLock.Release();
        }
    }

    /// <summary>
    /// A frame is a 4-byte big-endian length followed by the protobuf bytes. For example, a
    /// 300-byte body gets the prefix 00 00 01 2C. SendFrameAsync holds the lock across both writes
    /// and the flush.
    /// </summary>
    private static async Task WriteFrameAsync(Stream stream, ProtoMessage protoMessage, CancellationToken ct)
    {
        byte[] array = protoMessage.ToByteArray();
        byte[] array2 = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(array2, array.Length);
        await stream.WriteAsync(array2, ct);
        await stream.WriteAsync(array, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>
    /// Returns null on end of stream or on a length of zero or less, and either makes the receive
    /// loop stop.
    /// </summary>
    private async Task<ProtoMessage?> ReadMessageAsync(Stream stream, CancellationToken ct)
    {
        byte[] lengthBuffer = new byte[4];
        if (!(await ReadExactAsync(stream, lengthBuffer, ct)))
        {
            return null;
        }
        int length = BinaryPrimitives.ReadInt32BigEndian(lengthBuffer);
        if (length <= 0)
        {
            return null;
        }
        // The buffer starts at up to 80 KiB and doubles whenever it fills, capped at `length`.
        // Example: length 200000 gives 81920, then 163840, then 200000. The final buffer is
        // therefore exactly `length` bytes, so ParseFrom sees no trailing bytes.
        const int initialBufferSize = 81920;
        byte[] buffer = new byte[Math.Min(length, initialBufferSize)];
        int totalRead = 0;
        while (totalRead < length)
        {
            if (totalRead == buffer.Length)
            {
                Array.Resize(ref buffer, (int)Math.Min(length, (long)buffer.Length * 2));
            }
            int read = await stream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), ct);
            if (read == 0)
            {
                return null;
            }
            totalRead += read;
            // Each chunk refreshes activity, so a large frame that arrives slowly is not counted
            // as silence.
            MarkInboundActivity();
        }
        return ProtoMessage.Parser.ParseFrom(buffer);
    }

    /// <summary>
    /// Fills the whole buffer across as many reads as needed. It returns false if the stream ends
    /// first, even after a partial header.
    /// </summary>
    private async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), ct);
            if (read == 0)
            {
                return false;
            }
            totalRead += read;
            MarkInboundActivity();
        }
        return true;
    }

    /// <summary>
    /// On each tick, a TLS connection idle for 10 s on the send side gets a version-request
    /// keep-alive with a counter-suffixed id. Then, when liveness is enabled, it probes or declares
    /// the peer dead. Any send error reaches Shutdown, and cancellation exits quietly.
    /// </summary>
    private async Task LivenessLoopAsync(CancellationToken ct)
    {
        using PeriodicTimer timer = new PeriodicTimer(enableLiveness ? livenessCheckInterval : DefaultIdleCheckInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                long now = Environment.TickCount64;
                // Any outbound frame resets lastSendUtc, so regular traffic suppresses
                // keep-alives.
                if (useTls && DateTime.UtcNow - lastSendUtc >= DefaultIdleCheckInterval)
                {
                    ProtoMessage keepAlive = new ProtoMessage
                    {
                        ClientMsgId = StringTable.CachedString945() + Interlocked.Increment(ref keepAliveCounter),
                        PayloadType = (uint)ProtoOAPayloadType.ProtoOaVersionReq,
                        Payload = new ProtoOAVersionReq().ToByteString()
                    };
                    await SendFrameAsync(keepAlive, ct);
                }
                InboundLivenessAction inboundLivenessAction = enableLiveness ? EvaluateInboundLiveness(now) : InboundLivenessAction.None;
                if (inboundLivenessAction == InboundLivenessAction.SendProbe)
                {
                    ProtoMessage probe = new ProtoMessage
                    {
                        PayloadType = (uint)ProtoPayloadType.HeartbeatEvent,
                        Payload = new ProtoHeartbeatEvent().ToByteString()
                    };
                    await SendFrameAsync(probe, ct);
                    // The probe time is recorded only after the write succeeds, and it uses the
                    // tick's `now`.
                    Interlocked.Exchange(ref probeSentTicks, now);
                }
                else if (inboundLivenessAction == InboundLivenessAction.DeclareDead)
                {
                    // Silence is measured from the last inbound activity, not from when the probe
                    // was sent.
                    TimeSpan silence = TimeSpan.FromMilliseconds(now - Interlocked.Read(in lastActivityTicks));
                    string message = string.Concat(
                        StringTable.CachedString939(),
                        silence.TotalSeconds.ToString(StringTable.CachedString940()),
                        StringTable.CachedString941(),
                        StringTable.CachedString942(),
                        livenessProbeResponseDeadline.TotalSeconds.ToString(StringTable.CachedString940()),
                        StringTable.CachedString943(),
                        StringTable.CachedString944());
                    Shutdown(new TimeoutException(message));
                    // Shutdown has already cancelled the lifetime token, so returning here ends
                    // the loop.
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Shutdown(ex);
        }
    }

    /// <summary>
    /// While a dispatch is running, it clears any probe and returns None, so a slow subscriber is
    /// not mistaken for a dead peer. Example with defaults: activity at 0 ms and now at 15000 gives
    /// SendProbe. With the probe at 15000 and no activity by 25000, the 10000 ms gap is not under
    /// 10000, which gives DeclareDead.
    /// </summary>
    internal InboundLivenessAction EvaluateInboundLiveness(long now)
    {
        if (Interlocked.Read(in dispatchStartedTicks) != 0L)
        {
            Interlocked.Exchange(ref probeSentTicks, 0L);
            return InboundLivenessAction.None;
        }
        long lastActivity = Interlocked.Read(in lastActivityTicks);
        long probeSent = Interlocked.Read(in probeSentTicks);
        if (probeSent != 0L)
        {
            // Activity stamped at the same millisecond as the probe counts as an answer.
            if (lastActivity < probeSent)
            {
                if (now - probeSent < (long)livenessProbeResponseDeadline.TotalMilliseconds)
                {
                    return InboundLivenessAction.None;
                }
                return InboundLivenessAction.DeclareDead;
            }
            // The probe was answered, so it is cleared and the normal idle check decides.
            Interlocked.Exchange(ref probeSentTicks, 0L);
        }
        if (now - lastActivity < (long)inboundIdleProbeAfter.TotalMilliseconds)
        {
            return InboundLivenessAction.None;
        }
        return InboundLivenessAction.SendProbe;
    }

    /// <summary>
    /// Records both clocks: the monotonic one for liveness math and the wall-clock one for
    /// LastInboundUtc.
    /// </summary>
    private void MarkInboundActivity()
    {
        Interlocked.Exchange(ref lastActivityTicks, Environment.TickCount64);
        Interlocked.Exchange(ref lastInboundUtcTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Internal setters that write the liveness fields EvaluateInboundLiveness reads, allowing its
    /// state to be placed directly.
    /// </summary>
    internal void SetLastActivityTicks(long ticks)
    {
        Interlocked.Exchange(ref lastActivityTicks, ticks);
    }

    internal void SetProbeSentTicks(long ticks)
    {
        Interlocked.Exchange(ref probeSentTicks, ticks);
    }

    /// <summary>
    /// Writes the dispatch marker, where a nonzero value makes EvaluateInboundLiveness return None.
    /// </summary>
    internal void SetLastReceiveTicks(long ticks)
    {
        Interlocked.Exchange(ref dispatchStartedTicks, ticks);
    }

    /// <summary>
    /// A clean end of stream falls through to Shutdown(null), which completes the subjects. Other
    /// exceptions reach Shutdown with the error, and a cancellation from `lifetime` ends the loop
    /// silently.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ctValue)
    {
        try
        {
            while (!ctValue.IsCancellationRequested && stream != null)
            {
                ProtoMessage? protoMessage = await ReadMessageAsync(stream, ctValue);
                if (protoMessage == null)
                {
                    break;
                }
                // Math.Max keeps the marker nonzero, because 0 means not dispatching.
                Interlocked.Exchange(ref dispatchStartedTicks, Math.Max(1L, Environment.TickCount64));
                try
                {
                    // Subscribers run on this loop's thread, so the next frame is not read until
                    // every OnNext returns.
                    messages.OnNext(protoMessage);
                    uint payloadType = protoMessage.PayloadType;
                    // Only these three payload types are decoded. Each one is routed by its
                    // runtime type to the matching subject.
                    if (payloadType is (uint)ProtoOAPayloadType.ProtoOaExecutionEvent or (uint)ProtoOAPayloadType.ProtoOaSpotEvent or (uint)ProtoOAPayloadType.ProtoOaOrderErrorEvent)
                    {
                        Google.Protobuf.IMessage payload = MessageFactory.GetMessage(protoMessage);
                        if (payload is ProtoOASpotEvent spotEvent)
                        {
                            spotEvents.OnNext(spotEvent);
                        }
                        else if (payload is ProtoOAExecutionEvent executionEvent)
                        {
                            executionEvents.OnNext(executionEvent);
                        }
                        else if (payload is ProtoOAOrderErrorEvent orderErrorEvent)
                        {
                            orderErrorEvents.OnNext(orderErrorEvent);
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref dispatchStartedTicks, 0L);
                    // Marking activity after dispatch keeps time spent in handlers from counting
                    // as inbound silence.
                    MarkInboundActivity();
                }
            }
            Shutdown(null);
        }
        catch (OperationCanceledException) when (ctValue.IsCancellationRequested)
        {
        }
        catch (Exception ex2)
        {
            Shutdown(ex2);
        }
    }

    /// <summary>
    /// The faulted flag makes this run once. It cancels `lifetime`, ends each subject with an error
    /// or completion, and then invokes the error handlers, whose argument is null on a clean close.
    /// It does not dispose the stream; Dispose does that.
    /// </summary>
    private void Shutdown(Exception? ex)
    {
        if (Interlocked.Exchange(ref faulted, 1) != 0)
        {
            return;
        }
        lifetime.Cancel();
        CompleteSubject(messages, ex);
        CompleteSubject(spotEvents, ex);
        CompleteSubject(executionEvents, ex);
        CompleteSubject(orderErrorEvents, ex);
        try
        {
            // Exceptions thrown by handlers are swallowed so that they cannot escape into the loop
            // that called Shutdown.
            errorHandlers?.Invoke(ex!);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Observer exceptions are swallowed, so one failing subject cannot keep the rest from being
    /// ended.
    /// </summary>
    private static void CompleteSubject<TMessage>(Subject<TMessage> subject, Exception? ex)
    {
        try
        {
            if (ex == null)
            {
                subject.OnCompleted();
            }
            else
            {
                subject.OnError(ex);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs once. It cancels `lifetime`, waits up to 2 s for each loop, then disposes the stream,
    /// the client and the subjects. The loops exit through their cancellation catch, so this path
    /// does not go through Shutdown.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        lifetime.Cancel();
        try
        {
            // Exceptions from waiting, including AggregateException, are ignored so that disposal
            // always continues.
            receiveTask?.Wait(TimeSpan.FromSeconds(2.0));
            livenessTask?.Wait(TimeSpan.FromSeconds(2.0));
        }
        catch
        {
        }
        stream?.Dispose();
        stream = null;
        tcpClient?.Dispose();
        tcpClient = null;
        messages.Dispose();
        spotEvents.Dispose();
        executionEvents.Dispose();
        orderErrorEvents.Dispose();
    }

    /// <summary>
    /// Sets the default timings and the Linux cipher list once per process.
    /// </summary>
    static TcpTransport()
    {
        DefaultIdleCheckInterval = TimeSpan.FromSeconds(10.0);
        DefaultInboundIdleProbeAfter = TimeSpan.FromSeconds(15.0);
        DefaultLivenessProbeResponseDeadline = TimeSpan.FromSeconds(10.0);
        DefaultLivenessCheckInterval = TimeSpan.FromSeconds(2.0);
        MaxTlsHandshakeTimeout = TimeSpan.FromSeconds(10.0);
        linuxCipherSuites = [TlsCipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA];
    }

    /// <summary>
    /// Gives Task.Run a Func&lt;Task&gt;, so the returned task tracks the whole async loop rather
    /// than only its first step.
    /// </summary>
    private Task RunReceiveLoop()
    {
        return ReceiveLoopAsync(lifetime.Token);
    }

    private Task RunLivenessLoop()
    {
        return LivenessLoopAsync(lifetime.Token);
    }

    /// <summary>
    /// The result of EvaluateInboundLiveness, which LivenessLoopAsync acts on.
    /// </summary>
    internal enum InboundLivenessAction
    {
        None,
        SendProbe,
        DeclareDead
    }
}
