using WELVORO.Core.Configuration;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// The shared WebSocket streams of MassiveLiveBrokerClientFactory: one feed loop per key digest and
/// stream URI, counted by leases; the last lease disposes the loop.
/// </summary>
public sealed partial class MassiveLiveBrokerClientFactory
{
    private readonly object _sharedStreamsLock = new();
    private readonly Dictionary<(string KeyHash, Uri StreamUri), CachedClientEntry> _sharedStreams = new();

    private void Release((string KeyHash, Uri StreamUri) key, CachedClientEntry shared)
    {
        lock (_sharedStreamsLock)
        {
            shared.Leases--;
            if (shared.Leases > 0)
            {
                return;
            }

            if (_sharedStreams.TryGetValue(key, out var current) && ReferenceEquals(current, shared))
            {
                _sharedStreams.Remove(key);
            }
        }

        shared.Stream.Dispose();
    }

    /// <summary>The REST host and delay a shared stream was opened for.</summary>
    private sealed record StreamSource(Uri BaseUri, int? DelayMinutes);

    private sealed class CachedClientEntry(WebSocketFeedLoop stream, StreamSource source)
    {
        public WebSocketFeedLoop Stream { get; } = stream;
        public StreamSource Source { get; } = source;
        public int Leases { get; set; }
    }
}

/// <summary>The Massive WebSocket clusters a live client streams from.</summary>
internal static class MassiveWebSocketFeed
{
    public const string StocksRealtime = "stocks";
}
