/*
 * Drives a TWS API client that is loaded at run time from an assembly path and used only through
 * reflection. Connect loads the assembly once per full path into its own load context, builds a
 * callback proxy, a client socket, a signal and a reader, and then starts a background thread that
 * pumps incoming messages. A connection generation counter ties each proxy and reader thread to
 * one connection: Disconnect and every new Connect increment it, so callbacks from stale
 * connections are dropped. Calls from outside go through the public Invoke, which picks an
 * overload by argument count and converts each argument with Convert.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Loads the TWS API assembly in an isolated load context and drives its client through reflection.
/// </summary>
public sealed class InteractiveBrokersTwsTransport(string assemblyPath) : IInteractiveBrokersTwsTransport
{
    /// <summary>
    /// Shared by all instances and keyed by full path. Lazy makes each path load once, into its own
    /// PluginLoadContext, even when threads race in GetOrAdd.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Assembly>> assemblyCache = new(StringComparer.Ordinal);
    private readonly string? configuredAssemblyPath = assemblyPath;
    private readonly object gate = new();
    /// <summary>
    /// Read with Volatile or under gate by the proxy and reader closures, so a captured generation
    /// older than this value marks that connection as stale.
    /// </summary>
    private long connectionGeneration;
    private object? client;
    private object? signal;
    private Thread? readerThread;
    private bool disposed;
    private Action<string, object[]>? callback;

    internal static IInteractiveBrokersTwsTransport CreateFromPath(string assemblyPath) =>
        CreateFromPathOrEnvironment(assemblyPath, Environment.GetEnvironmentVariable(EngineEnvironment.TwsApiAssemblyPath));

    /// <summary>
    /// A configured path wins whenever it is not blank. For example, ("", "/x/api.dll") yields a
    /// reflection transport for "/x/api.dll", and two blank values fall back to the socket
    /// transport.
    /// </summary>
    internal static IInteractiveBrokersTwsTransport CreateFromPathOrEnvironment(string? configuredAssemblyPath, string? environmentAssemblyPath)
    {
        var path = !string.IsNullOrWhiteSpace(configuredAssemblyPath) ? configuredAssemblyPath : environmentAssemblyPath;
        if (string.IsNullOrWhiteSpace(path)) return new InteractiveBrokersTwsSocketTransport();
        return new InteractiveBrokersTwsTransport(path);
    }

    public event Action<string, object[]>? Callback
    {
        add
        {
            // Lock-free add: it combines onto the value it last saw and retries if another thread
            // swapped the field in the meantime, so no concurrent subscription is lost.
            var current = callback;
            while (true)
            {
                var updated = (Action<string, object[]>?)Delegate.Combine(current, value);
                var observed = Interlocked.CompareExchange(ref callback, updated, current);
                if (ReferenceEquals(observed, current)) return;
                current = observed;
            }
        }
        remove
        {
            // Same compare-and-swap retry as add, using Delegate.Remove.
            var current = callback;
            while (true)
            {
                var updated = (Action<string, object[]>?)Delegate.Remove(current, value);
                var observed = Interlocked.CompareExchange(ref callback, updated, current);
                if (ReferenceEquals(observed, current)) return;
                current = observed;
            }
        }
    }

    /// <summary>
    /// With no client this returns false without reflection; a null result from the call also
    /// counts as false.
    /// </summary>
    public bool IsConnected => client is not null && (bool)(Invoke(client, EngineProtocol.Tws.EClientIsConnected) ?? false);

    /// <summary>
    /// Gives 0 when there is no client, and also when the property is missing, because
    /// Convert.ToInt32(null) returns 0.
    /// </summary>
    public int ServerVersion => client is null ? 0 : System.Convert.ToInt32(client.GetType().GetProperty(EngineProtocol.Tws.EClientServerVersion)?.GetValue(client));

    public void Connect(string host, int port, int clientId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Tearing down first also increments the generation, so the increment below leaves a value
        // that no older closure can match.
        Disconnect();

        var generation = Interlocked.Increment(ref connectionGeneration);
        var path = configuredAssemblyPath ?? Environment.GetEnvironmentVariable(EngineEnvironment.TwsApiAssemblyPath);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException($"{EngineEnvironment.TwsApiAssemblyPath} is not configured.");

        var assembly = assemblyCache.GetOrAdd(Path.GetFullPath(path), key => new Lazy<Assembly>(() => LoadApiAssembly(key))).Value;
        // Contextual reflection makes name-based loads inside the API resolve in the plugin
        // context. The finally block undoes this on every exit path.
        var scope = AssemblyLoadContext.EnterContextualReflection(assembly);
        try
        {
            var proxy = (TwsCallbackProxy)DispatchProxy.Create(assembly.GetType("IBApi.EWrapper", true)!, typeof(TwsCallbackProxy));
            var signal = Activator.CreateInstance(assembly.GetType("IBApi.EReaderMonitorSignal", true)!);
            // A connection with generation 3 stops forwarding once Disconnect raises the counter
            // to 4.
            proxy.Callback = (eventName, eventArguments) =>
            {
                if (generation != Volatile.Read(in connectionGeneration)) return;
                callback?.Invoke(eventName, eventArguments);
            };
            object? newClient;
            lock (gate)
            {
                newClient = Activator.CreateInstance(assembly.GetType("IBApi.EClientSocket", true)!, proxy, signal);
                // Disconnect may have run since the increment above. Checking under gate keeps a
                // stale client from being published over the cleared fields.
                if (generation != connectionGeneration)
                    throw new IOException("Connection changed while TWS transport was being initialized.");
                client = newClient;
                this.signal = signal;
            }
            try
            {
                Invoke(newClient!, EngineProtocol.Tws.EClientEConnect, host, port, clientId, false);
                // The connect call can block, so the generation is checked again. A stale client
                // is signalled so it does not stay half open.
                if (generation != Volatile.Read(in connectionGeneration))
                {
                    Signal(newClient!, signal);
                    throw new IOException("Connection changed while TWS transport was being initialized.");
                }
                if (!(bool)Invoke(newClient!, EngineProtocol.Tws.EClientIsConnected)!)
                    throw new IOException($"Interactive Brokers did not accept the connection to {host}:{port}.");
                var reader = Activator.CreateInstance(assembly.GetType("IBApi.EReader", true)!, newClient, signal)!;
                Invoke(reader, EngineProtocol.Tws.EReaderStart);
                var thread = new Thread(() =>
                {
                    try
                    {
                        // Each pass waits on the signal and then lets the reader process what has
                        // arrived. The loop ends when the generation moves on or the client
                        // reports that it is disconnected.
                        while (generation == Volatile.Read(in connectionGeneration) && (bool)Invoke(newClient!, EngineProtocol.Tws.EClientIsConnected)!)
                        {
                            Invoke(signal!, EngineProtocol.Tws.WaitForSignal);
                            Invoke(reader, EngineProtocol.Tws.StartReading);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (generation == Volatile.Read(in connectionGeneration)) callback?.Invoke(EngineProtocol.Events.TransportError, new object[] { ex });
                    }
                    finally
                    {
                        // An intentional Disconnect has already raised the generation, so
                        // ConnectionClosed is reported only when the connection ended on its own.
                        if (generation == Volatile.Read(in connectionGeneration)) callback?.Invoke(EngineProtocol.Events.ConnectionClosed, Array.Empty<object>());
                    }
                }) { IsBackground = true, Name = EngineProtocol.Tws.ReaderThreadName };
                lock (gate)
                {
                    // The thread is stored and started only if this connection is still current.
                    // Otherwise it is never started.
                    if (generation != connectionGeneration)
                    {
                        Signal(newClient!, signal);
                        throw new IOException("Connection changed while TWS transport was being initialized.");
                    }
                    readerThread = thread;
                    thread.Start();
                }
            }
            catch
            {
                // Any failure after the client was created signals it and its signal object, so
                // nothing is left waiting, and then rethrows.
                Signal(newClient!, signal);
                throw;
            }
        }
        finally
        {
            scope.Dispose();
        }
    }

    private static Assembly LoadApiAssembly(string path) => new PluginLoadContext(path).LoadFromAssemblyPath(path);

    private sealed class PluginLoadContext(string assemblyPath) : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver resolver = new(assemblyPath);

        protected override Assembly? Load(AssemblyName name)
        {
            // Returning the host's own assembly keeps TwsCallbackProxy a single type, which the
            // cast of the DispatchProxy result in Connect depends on.
            if (name.Name == typeof(TwsCallbackProxy).Assembly.GetName().Name) return typeof(TwsCallbackProxy).Assembly;
            // Dependencies come from the resolver first and then from a same-named file beside the
            // API assembly. Returning null leaves the load to the default context.
            var resolvedPath = resolver.ResolveAssemblyToPath(name) ?? Path.Combine(Path.GetDirectoryName(assemblyPath)!, name.Name + EngineProtocol.Tws.AssemblyExtension);
            return File.Exists(resolvedPath) ? LoadFromAssemblyPath(resolvedPath) : null;
        }
    }

    public void Invoke(string method, params object[] arguments)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Fails with IOException instead of calling into a client that is missing or has dropped
        // its connection.
        if (client is null || !IsConnected) throw new IOException("Interactive Brokers is not connected.");
        Invoke(client, method, arguments);
    }

    private object? Invoke(object? target, string name, params object?[] arguments)
    {
        // Overloads are matched only by name and parameter count. An ArgumentException while
        // converting or invoking skips to the next candidate, and MissingMethodException follows
        // if none succeeds.
        foreach (var method in target!.GetType().GetMethods().Where(method => method.Name == name && method.GetParameters().Length == arguments.Length))
        {
            try
            {
                var parameters = method.GetParameters();
                var converted = arguments.Select((argument, index) => Convert(argument, parameters[index].ParameterType)).ToArray();
                try
                {
                    return method.Invoke(target, converted);
                }
                catch (TargetInvocationException ex) when (ex.InnerException is not null)
                {
                    // Unwrapping the reflection wrapper surfaces the API's own exception to
                    // callers.
                    throw ex.InnerException;
                }
            }
            catch (ArgumentException) { }
        }
        throw new MissingMethodException($"{target.GetType().Name}.{name} with {arguments.Length} matching argument(s) was not found.");
    }

    private object? Convert(object? value, Type targetType)
    {
        if (value is null) return null;
        // Null and already-compatible values pass through unchanged. For example, a string sent to
        // a string parameter is not converted.
        if (targetType.IsInstanceOfType(value)) return value;
        // Builds the target type with its parameterless constructor and sets each entry as a
        // property, converting nested values recursively. An unknown key throws ArgumentException,
        // which makes Invoke try another overload.
        if (value is TwsObject dictionary)
        {
            var instance = Activator.CreateInstance(targetType)!;
            foreach (var property in dictionary.Values)
            {
                var target = targetType.GetProperty(property.Key) ?? throw new ArgumentException($"Property {targetType.Name}.{property.Key} was not found.");
                target.SetValue(instance, Convert(property.Value, target.PropertyType));
            }
            return instance;
        }
        if (targetType.FullName == EngineProtocol.Tws.DecimalType)
        {
            // The decimal type is built from the invariant-culture text of the value through
            // whichever static string parser exists, so 1.5 becomes "1.5" regardless of the
            // current culture.
            var parse = targetType.GetMethod(EngineProtocol.Tws.TryDecimalLong, [typeof(string)]) ?? targetType.GetMethod(EngineProtocol.Tws.ParseDecimal, [typeof(string)]);
            if (parse is not null)
                return parse.Invoke(null, [System.Convert.ToString(value, CultureInfo.InvariantCulture)]);
        }
        // Anything else uses ChangeType with invariant culture. For example, the int 100 sent to a
        // double parameter becomes 100.0.
        return System.Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
    }

    public void Disconnect()
    {
        // Incrementing before taking the fields makes the old proxy and reader stop forwarding
        // events right away.
        Interlocked.Increment(ref connectionGeneration);
        object? currentClient;
        object? currentSignal;
        Thread? currentReader;
        // The fields are swapped out under gate, so Connect's checks under the same lock see
        // either the old state or the cleared state.
        lock (gate)
        {
            currentClient = client;
            currentSignal = signal;
            currentReader = readerThread;
            client = null;
            signal = null;
            readerThread = null;
        }
        if (currentClient is not null)
            Signal(currentClient, currentSignal);
        // The join is skipped when Disconnect runs on the reader thread itself, for example from a
        // callback, because a thread cannot wait for itself to finish. Otherwise it waits up to
        // two seconds.
        if (currentReader is not null && !ReferenceEquals(currentReader, Thread.CurrentThread))
            currentReader.Join(TimeSpan.FromSeconds(2));
    }

    private void Signal(object client, object? signal)
    {
        // The one-argument form is tried first, and the parameterless form is used if no such
        // overload exists. The signal is always triggered in finally so that a blocked
        // WaitForSignal wakes up.
        try { Invoke(client, EngineProtocol.Tws.SetConnected, true); }
        catch (MissingMethodException) { Invoke(client, EngineProtocol.Tws.SetConnected); }
        finally
        {
            if (signal is not null) Invoke(signal, EngineProtocol.Tws.SignalMethod);
        }
    }

    public void Dispose()
    {
        // A second call does nothing. The flag is set only after Disconnect finishes.
        if (disposed) return;
        Disconnect();
        disposed = true;
    }
}
