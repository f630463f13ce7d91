/*
 * Keeps one shared connection to the TWS API per host, port and client id, and turns its callback
 * stream into awaitable requests. GetOrCreate and Acquire hand out reference-counted sessions, and
 * Dispose tears the connection down only when the last reference goes. ConnectAsync waits until
 * both the account list and a first valid order id have arrived. SendAsync paces every outgoing
 * call. RequestAsync registers a pending entry before sending, and OnTransportCallback routes
 * incoming rows, end markers and errors to it. Order ids are tracked so that an order call never
 * reuses an id at or below the highest one seen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.InteractiveBrokers;

namespace Trading;

/// <summary>
/// Shares one process-wide TWS connection per TWS host/port/client id.
/// </summary>
internal sealed class TwsSession : IDisposable
{
    /// <summary>
    /// Pool of shared sessions by connection key, guarded by sessionsLock together with every
    /// referenceCount change on pooled sessions.
    /// </summary>
    private static readonly Dictionary<string, TwsSession> sessions = new Dictionary<string, TwsSession>(StringComparer.Ordinal);
    private static readonly object sessionsLock = new object();

    private readonly IInteractiveBrokersTwsTransport transport;
    private readonly InteractiveBrokersConfiguration configuration;
    private readonly string? poolKey;
    /// <summary>
    /// Serialises ConnectAsync so only one connect attempt runs at a time.
    /// </summary>
    private readonly SemaphoreSlim connectGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Serialises SendAsync so outgoing calls never overlap and the 25 ms spacing holds.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Handed out by AcquireGateAsync to callers that need to run a whole sequence alone; the
    /// session itself never waits on it.
    /// </summary>
    private readonly SemaphoreSlim exclusiveGate = new SemaphoreSlim(1, 1);
    private readonly object orderIdLock = new object();
    private readonly SemaphoreSlim globalRequestGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// One semaphore per gate key, created on first use and kept afterwards, so requests sharing a
    /// key run one at a time.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> requestGates = new ConcurrentDictionary<int, SemaphoreSlim>();
    private readonly ConcurrentDictionary<int, PendingRequest> pendingRequests = new ConcurrentDictionary<int, PendingRequest>();
    /// <summary>
    /// Request ids of the operation checked in RequestAsync, from send until a matching finish
    /// callback, an error on an openOrder request, or connection close.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> inFlightRequests = new ConcurrentDictionary<int, byte>();
    /// <summary>
    /// Completed once accounts and a valid order id have both arrived; replaced on every connect
    /// attempt, so IsConnected reflects only the latest attempt.
    /// </summary>
    private TaskCompletionSource readySource = TwsSession.CreateReadySource();
    private string[] accounts = Array.Empty<string>();
    /// <summary>
    /// Holds the last id handed out, not the next one; -1 means no valid id has arrived since the
    /// last connect.
    /// </summary>
    private int nextOrderId = -1;
    private int nextRequestId = 1000000;
    private int referenceCount = 1;
    /// <summary>
    /// Highest order id known to be in use, raised by sends and by callbacks; guarded by
    /// orderIdLock.
    /// </summary>
    private int highestOrderId;
    /// <summary>
    /// Stopwatch timestamp of the last send; 0 means nothing has been sent yet.
    /// </summary>
    private long lastSendTimestamp;
    private bool disposed;
    private Action<string, object[]>? callback;
    private Action? connected;

    private TwsSession(InteractiveBrokersConfiguration config, IInteractiveBrokersTwsTransport transport, string? poolKey)
    {
        this.configuration = config;
        this.transport = transport;
        this.poolKey = poolKey;
        this.transport.Callback += this.OnTransportCallback;
    }

    public void AddCallback(Action<string, object[]> value)
    {
        // Lock-free add: combine with the value read, publish only if the field still holds that
        // value, and otherwise retry with what another thread wrote.
        Action<string, object[]>? current = this.callback;
        while (true)
        {
            Action<string, object[]>? previous = current;
            Action<string, object[]>? combined = (Action<string, object[]>?)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref this.callback, combined, previous);
            if ((object?)current == previous)
            {
                return;
            }
        }
    }

    public void RemoveCallback(Action<string, object[]> value)
    {
        // Same compare-and-swap retry as AddCallback, removing instead of combining; removing a
        // handler that is not present leaves the list unchanged.
        Action<string, object[]>? current = this.callback;
        while (true)
        {
            Action<string, object[]>? previous = current;
            Action<string, object[]>? remaining = (Action<string, object[]>?)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref this.callback, remaining, previous);
            if ((object?)current == previous)
            {
                return;
            }
        }
    }

    public void AddConnected(Action value)
    {
        Action? current = this.connected;
        while (true)
        {
            Action? previous = current;
            Action? combined = (Action?)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref this.connected, combined, previous);
            if ((object?)current == previous)
            {
                return;
            }
        }
    }

    public void RemoveConnected(Action value)
    {
        Action? current = this.connected;
        while (true)
        {
            Action? previous = current;
            Action? remaining = (Action?)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref this.connected, remaining, previous);
            if ((object?)current == previous)
            {
                return;
            }
        }
    }

    public bool IsConnected
    {
        get
        {
            if (!this.disposed)
            {
                // A live socket is not enough; readiness must also have succeeded, so a session
                // still waiting for accounts or order ids reports false.
                return this.transport.IsConnected && this.readySource.Task.IsCompletedSuccessfully;
            }
            return false;
        }
    }

    public IReadOnlyList<string> Accounts
    {
        get
        {
            return this.accounts;
        }
    }

    public int ServerVersion
    {
        get
        {
            return this.transport.ServerVersion;
        }
    }

    public bool HasInFlightRequest(int requestId)
    {
        // Negative ids are never tracked, so they always report false without a lookup.
        if (requestId >= 0)
        {
            return this.inFlightRequests.ContainsKey(requestId);
        }
        return false;
    }

    /// <summary>
    /// Adds a consumer reference. Each reference is released with Dispose.
    /// </summary>
    internal TwsSession Acquire()
    {
        object obj = TwsSession.sessionsLock;
        bool lockTaken = false;
        TwsSession result;
        try
        {
            // Taken under the same lock that Dispose uses to decrement, so a session whose count
            // already reached zero cannot be revived; the disposed check throws instead.
            Monitor.Enter(obj, ref lockTaken);
            ObjectDisposedException.ThrowIf(this.disposed, this);
            Interlocked.Increment(ref this.referenceCount);
            result = this;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(obj);
            }
        }
        return result;
    }

    public async Task<IDisposable> AcquireGateAsync(CancellationToken token)
    {
        // The caller must dispose the returned object to release the gate; disposing it twice
        // releases only once.
        await this.exclusiveGate.WaitAsync(token).ConfigureAwait(false);
        return new GateRelease(this.exclusiveGate);
    }

    private static TaskCompletionSource CreateReadySource()
    {
        // Asynchronous continuations keep awaiting code from running inline on the transport's
        // callback thread when readiness completes.
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public static TwsSession GetOrCreate(InteractiveBrokersConfiguration configuration, IInteractiveBrokersTwsTransport? transport)
    {
        // An injected transport gets a private session with no pool key, so it is never shared and
        // Dispose does not touch the pool.
        if (transport != null)
        {
            return new TwsSession(configuration, transport, null);
        }
        // The host is trimmed and lower-cased, so differences in case or surrounding spaces in the
        // host map to the same pooled session.
        string key = $"{configuration.TwsHost.Trim().ToLowerInvariant()}{Resources.Messages.E()}{configuration.TwsPort}{Resources.Messages.E()}{configuration.TwsClientId}";
        lock (TwsSession.sessionsLock)
        {
            if (TwsSession.sessions.TryGetValue(key, out TwsSession? existing))
            {
                // Plain increment is enough here because every change to a pooled session's count
                // happens under sessionsLock.
                existing.referenceCount++;
                return existing;
            }
            TwsSession created = new TwsSession(configuration, InteractiveBrokersTwsTransport.CreateFromPath(configuration.TwsApiAssemblyPath), key);
            TwsSession.sessions.Add(key, created);
            return created;
        }
    }

    /// <summary>
    /// Connects under the connection gate; callers that find the session connected return at once.
    /// </summary>
    public async Task ConnectAsync(CancellationToken token)
    {
        if (this.IsConnected)
        {
            return;
        }
        await this.connectGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Checked again after the gate, because a caller that waited may find the connection
            // already made by the one before it.
            if (this.IsConnected)
            {
                return;
            }
            ObjectDisposedException.ThrowIf(this.disposed, this);
            // Clearing accounts and the order id before connecting means readiness can complete
            // only from callbacks of this attempt.
            this.readySource = TwsSession.CreateReadySource();
            this.accounts = Array.Empty<string>();
            this.nextOrderId = -1;

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source ends the wait on either the caller's token or the configured
            // timeout, whichever comes first.
            timeout.CancelAfter(TimeSpan.FromSeconds(this.configuration.TwsConnectTimeoutSeconds));
            try
            {
                // Connect runs on the thread pool and is awaited with the timeout token, so a
                // blocking native connect cannot hold this call past the timeout.
                await Task.Run(this.ConnectTransport, timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
                await this.readySource.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch
            {
                // Any failure, including timeout or an error callback that faults readiness, drops
                // the half-open connection before rethrowing.
                this.transport.Disconnect();
                throw;
            }
            // Connected handlers run while the connect gate is still held, so a concurrent
            // ConnectAsync waits until they finish.
            this.connected?.Invoke();
        }
        finally
        {
            this.connectGate.Release();
        }
    }

    /// <summary>
    /// Drops the current connection, so the next ConnectAsync opens a new one.
    /// </summary>
    public Task ResetAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Only disconnects; IsConnected turns false once the transport reports it, and
        // ConnectAsync then rebuilds readiness from scratch.
        this.transport.Disconnect();
        return Task.CompletedTask;
    }

    public int NextRequestId()
    {
        // Request ids start above 1000000; the first call returns 1000001.
        return Interlocked.Increment(ref this.nextRequestId);
    }

    public int NextOrderId()
    {
        if (!IsConnected)
        {
            throw new IOException("TWS is not connected.");
        }
        // nextOrderId holds the last used id, so the increment yields the next free one, e.g.
        // after nextValidId 42 it stores 41 and this returns 42.
        return Interlocked.Increment(ref this.nextOrderId);
    }

    /// <summary>
    /// Sends one call under the send gate, keeping calls at least 25 ms apart.
    /// When waitForCompletion is set, the first argument is an order id that must exceed every id used so far.
    /// beforeInvoke runs before the native send.
    /// </summary>
    public async Task SendAsync(string operation, object[] arguments, CancellationToken token, Action? beforeInvoke = null, bool waitForCompletion = false)
    {
        await this.sendGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Example: if the last send was 10 ms ago, the delay is 15 ms; if 30 ms have passed
            // the delay is negative and no wait happens.
            TimeSpan delay = TimeSpan.FromMilliseconds(25.0) - Stopwatch.GetElapsedTime(Volatile.Read(ref this.lastSendTimestamp));
            if (this.lastSendTimestamp != 0 && delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();
            int orderId = waitForCompletion ? ValueReader.ToInt(arguments[0]) : 0;
            if (waitForCompletion)
            {
                lock (this.orderIdLock)
                {
                    // Early check before beforeInvoke, so a stale id fails without running that
                    // action.
                    if (orderId <= this.highestOrderId)
                    {
                        throw new BrokerRequestException(orderId, this.highestOrderId);
                    }
                }
            }
            beforeInvoke?.Invoke();
            if (waitForCompletion)
            {
                // Checked again because a callback may have raised highestOrderId while
                // beforeInvoke ran; the id is recorded in the same lock, so two sends can never
                // both claim it.
                lock (this.orderIdLock)
                {
                    if (orderId <= this.highestOrderId)
                    {
                        throw new BrokerRequestException(orderId, this.highestOrderId);
                    }
                    this.highestOrderId = orderId;
                }
            }
            this.transport.Invoke(operation, arguments);
            // Recorded only after a successful invoke, so a call that throws does not delay the
            // next one.
            Volatile.Write(ref this.lastSendTimestamp, Stopwatch.GetTimestamp());
        }
        finally
        {
            this.sendGate.Release();
        }
    }

    public async Task<IReadOnlyList<object[]>> RequestAsync(string requestName, Func<int, object[]> arguments, string row, string end, CancellationToken token, string? cancel = null, bool isGlobal = false, int? gateKey = null, int timeoutSeconds = 60, IReadOnlyCollection<int>? notificationCodes = null, bool retry = true)
    {
        if (isGlobal)
        {
            // The global gate is always taken before any per-key gate, so two requests cannot hold
            // them in opposite order.
            await this.globalRequestGate.WaitAsync(token).ConfigureAwait(false);
        }
        SemaphoreSlim? gate = gateKey.HasValue ? this.requestGates.GetOrAdd(gateKey.Value, _ => new SemaphoreSlim(1, 1)) : null;
        if (gate != null)
        {
            try
            {
                await gate.WaitAsync(token).ConfigureAwait(false);
            }
            catch
            {
                if (isGlobal)
                {
                    // If waiting on the key gate is cancelled, the global gate already held must
                    // be released here, because the finally block below is not reached.
                    this.globalRequestGate.Release();
                }
                throw;
            }
        }
        // With a gate key, the key itself is the request id; the key gate keeps two requests from
        // registering the same id at once.
        int key = gateKey ?? this.NextRequestId();
        PendingRequest pending = new PendingRequest(key, row, end, isGlobal);
        if (notificationCodes != null)
        {
            pending.NotificationCodes.UnionWith(notificationCodes);
        }
        // Registered before sending, so rows that arrive before the send returns are not missed.
        this.pendingRequests[key] = pending;
        if (requestName == Resources.Messages.IS())
        {
            this.inFlightRequests[key] = 0;
        }
        try
        {
            await this.SendAsync(requestName, arguments(key), token).ConfigureAwait(false);
            // Ends with the collected rows, the exception set by an error callback, a
            // TimeoutException after timeoutSeconds, or cancellation.
            return await pending.Completion.Task.WaitAsync(TimeSpan.FromSeconds(timeoutSeconds), token).ConfigureAwait(false);
        }
        finally
        {
            this.pendingRequests.TryRemove(key, out _);
            // With retry off, the cancel call is sent only when the request did not succeed; it is
            // skipped when disconnected, and its own failure is ignored so cleanup always
            // finishes.
            if (cancel != null && this.IsConnected && (retry || !pending.Completion.Task.IsCompletedSuccessfully))
            {
                try
                {
                    await this.SendAsync(cancel, new object[1] { key }, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            }
            gate?.Release();
            if (isGlobal)
            {
                this.globalRequestGate.Release();
            }
        }
    }

    private void OnTransportCallback(string op, object[] args)
    {
        // Read once so a connection-closed or error callback faults the readiness source in place
        // when the callback began.
        TaskCompletionSource ready = Volatile.Read(ref this.readySource);
        if (op == "managedAccounts")
        {
            // Example: "A1, A2," becomes ["A1", "A2"], since empty entries are dropped and spaces
            // trimmed.
            this.accounts = ValueReader.ToInvariantString(args[0]).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            this.TryCompleteReady();
        }
        else if (op == "nextValidId")
        {
            // The reported value is the next free id, so one less is stored as last used; values
            // of 0 or below give 0.
            int lastUsed = Math.Max(1, ValueReader.ToInt(args[0])) - 1;
            lock (this.orderIdLock)
            {
                this.highestOrderId = Math.Max(this.highestOrderId, lastUsed);
            }
            int current;
            do
            {
                current = Volatile.Read(ref this.nextOrderId);
            }
            while (current < lastUsed && Interlocked.CompareExchange(ref this.nextOrderId, lastUsed, current) != current);
            this.TryCompleteReady();
        }

        if ((op == Resources.Messages.cd() || op == Resources.Messages.cE()) && args.Length != 0)
        {
            // For these two operations the first argument is read as an order id already in use,
            // and both counters are raised past it.
            int orderId = ValueReader.ToInt(args[0]);
            lock (this.orderIdLock)
            {
                this.highestOrderId = Math.Max(this.highestOrderId, orderId);
            }
            int current;
            do
            {
                current = Volatile.Read(ref this.nextOrderId);
            }
            while (current < orderId && Interlocked.CompareExchange(ref this.nextOrderId, orderId, current) != current);
        }

        if (op == "connectionClosed")
        {
            this.inFlightRequests.Clear();
            IOException closed = new IOException("TWS connection closed.");
            // TrySet calls keep the first outcome, so a source or request already completed is
            // left as it is.
            ready.TrySetException(closed);
            this.FailAll(closed);
        }

        if (op == "error")
        {
            (int id, int code, string message) = TwsSession.ParseHeader(args);
            // These codes drop the connection and fail every pending request; they fall through to
            // the checks below, where the requests are already faulted.
            if (code is 1100 or 1300)
            {
                this.transport.Disconnect();
                this.FailAll(new IOException(message));
            }
            bool informational = code is 1101 or 1102 or 2104 or (>= 2106 and <= 2108) or 2158;
            if (!informational)
            {
                InteractiveBrokersApiException error = new InteractiveBrokersApiException($"IB {code}: {message}", null, null);
                // A request that listed this code in NotificationCodes keeps waiting instead of
                // failing.
                if (this.pendingRequests.TryGetValue(id, out PendingRequest? request) && !request.NotificationCodes.Contains(code))
                {
                    if (request.Row == "openOrder")
                    {
                        this.inFlightRequests.TryRemove(id, out _);
                    }
                    request.Completion.TrySetException(error);
                }
                // During a connect, errors with a negative id or one of these codes fault
                // readiness, so ConnectAsync fails at once instead of timing out.
                if (!ready.Task.IsCompleted && (id < 0 || code is 326 or (>= 502 and <= 504)))
                {
                    ready.TrySetException(error);
                }
            }
        }

        // Subscribers see every callback, errors included, after session state is updated and
        // before pending requests receive their rows.
        this.callback?.Invoke(op, args);

        if (op == Resources.Messages.ch() && args.Length != 0 && int.TryParse(ValueReader.ToInvariantString(args[0]), out int finishedId))
        {
            this.inFlightRequests.TryRemove(finishedId, out _);
        }

        foreach (PendingRequest request in this.pendingRequests.Values)
        {
            // A global request takes every matching operation whatever its id; other requests need
            // a first argument that parses to their own id.
            if (!request.Global && (args.Length == 0 || !int.TryParse(ValueReader.ToInvariantString(args[0]), out int rowId) || rowId != request.Id))
            {
                continue;
            }
            if (op == request.Row)
            {
                lock (request.Rows)
                {
                    request.Rows.Add(args);
                }
                // When the row and end operations are the same, the first row completes the
                // request.
                if (request.Row == request.End)
                {
                    TwsSession.CompleteRequest(request);
                }
            }
            else if (op == request.End)
            {
                TwsSession.CompleteRequest(request);
            }
        }
    }

    internal void FailMatchingRequests(string op, object[] args, Exception exception)
    {
        foreach (PendingRequest request in this.pendingRequests.Values)
        {
            if (op != request.Row)
            {
                continue;
            }
            // Fails only requests waiting for rows of this operation: all global ones, and others
            // whose id matches the first argument.
            if (request.Global || (args.Length != 0 && int.TryParse(ValueReader.ToInvariantString(args[0]), out int id) && id == request.Id))
            {
                request.Completion.TrySetException(exception);
            }
        }
    }

    private void TryCompleteReady()
    {
        // Called from both the accounts and the order-id handler, so readiness completes on
        // whichever of the two arrives second.
        if (this.Accounts.Count != 0 && this.nextOrderId >= 0)
        {
            this.readySource.TrySetResult();
        }
    }

    private static void CompleteRequest(PendingRequest request)
    {
        List<object[]> rows = request.Rows;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(rows, ref lockTaken);
            // The snapshot is taken under the same lock used when rows are added, so a concurrent
            // add cannot tear the array.
            request.Completion.TrySetResult((IReadOnlyList<object[]>)request.Rows.ToArray());
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(rows);
            }
        }
    }

    private void FailAll(Exception exception)
    {
        foreach (PendingRequest value in this.pendingRequests.Values)
        {
            value.Completion.TrySetException(exception);
        }
    }

    internal static (int Id, int code, string message) ParseHeader(object[] args)
    {
        // Short arguments carry no id or code; both come back as -1 and the first argument, if
        // any, becomes the message.
        if (args.Length < 3)
        {
            return (-1, -1, (args.Length == 0) ? "" : ValueReader.ToInvariantString(args[0]));
        }
        // With five or more arguments the code and message move one slot right, e.g. code at index
        // 2 and message at index 3 instead of 1 and 2.
        int num = ((args.Length >= 5) ? 1 : 0);
        return (ValueReader.ToInt(args[0]), ValueReader.ToInt(args[1 + num]), ValueReader.ToInvariantString(args[2 + num]));
    }

    public void Dispose()
    {
        object obj = TwsSession.sessionsLock;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(obj, ref lockTaken);
            // Each acquire must be matched by one Dispose; only the call that brings the count to
            // zero tears the session down.
            if (--this.referenceCount > 0)
            {
                return;
            }
            this.disposed = true;
            if (this.poolKey != null)
            {
                TwsSession.sessions.Remove(this.poolKey);
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(obj);
            }
        }
        // Unsubscribing, failing pending requests and disposing the transport happen outside
        // sessionsLock, so other sessions are not blocked meanwhile.
        this.transport.Callback -= this.OnTransportCallback;
        this.FailAll(new ObjectDisposedException("InteractiveBrokersTwsTransport"));
        this.transport.Dispose();
    }

    private void ConnectTransport()
    {
        this.transport.Connect(this.configuration.TwsHost, this.configuration.TwsPort, this.configuration.TwsClientId);
    }

    private sealed class GateRelease : IDisposable
    {
        private SemaphoreSlim? gate;

        public GateRelease(SemaphoreSlim gate)
        {
            this.gate = gate;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref this.gate, null)?.Release();
        }
    }

    /// <summary>
    /// Row names the operation collected into results and End the one that completes the request;
    /// Global requests ignore ids when matching.
    /// </summary>
    private sealed record PendingRequest(int Id, string Row, string End, bool Global)
    {
        public HashSet<int> NotificationCodes { get; } = new HashSet<int>();

        public List<object[]> Rows { get; } = new List<object[]>();

        /// <summary>
        /// Asynchronous continuations keep awaiting code off the transport's callback thread when
        /// the request completes.
        /// </summary>
        public TaskCompletionSource<IReadOnlyList<object[]>> Completion { get; } = new TaskCompletionSource<IReadOnlyList<object[]>>(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
