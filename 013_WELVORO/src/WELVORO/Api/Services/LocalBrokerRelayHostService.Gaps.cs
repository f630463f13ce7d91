using System.Globalization;
using System.Net.WebSockets;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The local Broker Relay is a monitor connection held open on the broker
/// manager's relay (part 018): start opens it and keeps the latest snapshot, stop closes it. The
/// relay's broker sessions are the manager's own, so this host only bridges its monitor.
/// </summary>
public sealed partial class LocalBrokerRelayHostService(RelayMonitorRestService monitor)
{
    /// <summary>
    /// Held by StartRelayAsync across teardown and reconnect, so two starts cannot each open a
    /// socket and reader.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    private int _disposed;
    private bool _stopRequested;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _reading;
    private Task? _reader;
    private DateTime? _connectedAtUtc;
    /// <summary>
    /// Written by the background reader without the lock; GetStatus copies it to a local once, so
    /// one status comes from a single snapshot.
    /// </summary>
    private RelayMonitorSnapshotResponse? _snapshot;

    /// <summary>Nothing opens at the host's start: the relay starts on request, once the Professional plan is checked.</summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Reuses an already open socket as is; otherwise replaces any dead connection with a new one
    /// and its reader, then reports with the plan flag always true.
    /// </summary>
    public async Task<LocalBrokerRelayStatusResponse> StartRelayAsync(StartLocalBrokerRelayRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Cleared so that if the new connection drops later, GetStatus reports "Monitor
            // connection lost" rather than "Stopped".
            _stopRequested = false;
            if (_socket?.State != WebSocketState.Open)
            {
                // Tears down a closed or aborted socket and waits for its reader, so no old reader
                // keeps writing _snapshot after the new one starts.
                await StopCoreAsync(cancellationToken).ConfigureAwait(false);
                var socket = await monitor.ConnectAsync(cancellationToken).ConfigureAwait(false);
                // The monitor URI's authority, for example host and port, is passed to every
                // snapshot read as the relay instance id.
                var relayInstanceId = monitor.GetMonitorUri().Authority;
                _socket = socket;
                _connectedAtUtc = DateTime.UtcNow;
                _reading = new CancellationTokenSource();
                var token = _reading.Token;
                // Started with CancellationToken.None so the task always exists to be awaited; the
                // loop ends when a read yields null, and cancellation, socket or JSON errors end
                // it quietly while keeping the last snapshot.
                _reader = Task.Run(async () =>
                {
                    try
                    {
                        while (await RelayMonitorRestService.ReadSnapshotAsync(socket, relayInstanceId, token).ConfigureAwait(false) is { } snapshot)
                            _snapshot = snapshot;
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or System.Text.Json.JsonException)
                    {
                    }
                }, CancellationToken.None);
            }

            return GetStatus(true);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    public async Task<LocalBrokerRelayStatusResponse> StopRelayAsync(bool professionalAllowed, CancellationToken cancellationToken)
    {
        await StopAsync(cancellationToken).ConfigureAwait(false);
        return GetStatus(professionalAllowed);
    }

    /// <summary>
    /// Detaches every field before awaiting, so GetStatus at once sees no socket and no connect
    /// time and reports "Stopped".
    /// </summary>
    private async Task StopCoreAsync(CancellationToken cancellationToken)
    {
        var socket = _socket;
        var reading = _reading;
        var reader = _reader;
        _socket = null;
        _reading = null;
        _reader = null;
        _snapshot = null;
        _connectedAtUtc = null;
        // The socket, token source and reader are set together, so a null socket means there is
        // nothing to release.
        if (socket is null)
            return;

        // Cancelling and aborting unblock a pending receive; the reader is awaited before the
        // socket is disposed so it never reads a disposed socket.
        reading?.Cancel();
        socket.Abort();
        if (reader is not null)
            await reader.WaitAsync(cancellationToken).ConfigureAwait(false);
        socket.Dispose();
        reading?.Dispose();
    }

    /// <summary>The relay's state; passwords are never reported back.</summary>
    public LocalBrokerRelayStatusResponse GetStatus(bool professionalAllowed)
    {
        var snapshot = _snapshot;
        var connected = _socket?.State == WebSocketState.Open;
        // The first lease across all clients, or null when there is no snapshot or no client holds
        // a lease.
        var lease = snapshot?.RestClients.SelectMany(client => client.Leases).FirstOrDefault();
        string monitorUrl;
        try
        {
            monitorUrl = monitor.GetMonitorUri().ToString();
        }
        catch (InvalidOperationException)
        {
            // The monitor URI cannot be built, so the URL is reported as empty rather than failing
            // the status call.
            monitorUrl = "";
        }

        // The plan check comes first; after a drop, the start flag being false and the connect
        // time still set give "Monitor connection lost".
        var activity = !professionalAllowed ? "Broker Relay requires the Professional plan."
            : connected ? "Running"
            : _stopRequested || _connectedAtUtc is null ? "Stopped"
            : "Monitor connection lost";
        return new LocalBrokerRelayStatusResponse(
            professionalAllowed,
            true,
            false,
            monitorUrl,
            connected,
            "",
            "",
            snapshot is null ? "" : $"{snapshot.RestMetrics.ActiveClientCount} clients, {snapshot.RestMetrics.ConcurrencyInUse} leases",
            lease is not null,
            lease?.LeaseId ?? "",
            _connectedAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? "",
            activity);
    }
}
