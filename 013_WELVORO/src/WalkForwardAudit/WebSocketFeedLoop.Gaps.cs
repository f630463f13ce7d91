/*
 * Keeps one Massive client for the process: SubscribeAsync runs under a one-slot gate, so the
 * first call connects with its asset family and symbols and later calls only add symbols. The
 * full-quality set is kept under its own lock. The clock and delay set here are also read by
 * WaitForFeedTimeAsync in the other part of the class.
 */
using WELVORO.Core.Configuration;
using WELVORO.Massive;
using Microsoft.Extensions.Logging;

namespace WalkForwardAudit
{
    /// <summary>
    /// The Massive WebSocket stream that live clients share (MassiveLiveBrokerClientFactory): the
    /// library's MassiveWebSocketClient, connected on the first subscription, with the feed each
    /// streamed symbol was asked for.
    /// </summary>
    internal sealed partial class WebSocketFeedLoop
    {
        private readonly MassiveApiConfiguration feedConfiguration;
        private readonly TimeProvider clock;
        private readonly Func<TimeSpan, CancellationToken, Task> delayAsync;
        /// <summary>
        /// Ordinal comparison, so symbols that differ only in case are kept apart; the set is also
        /// its own lock object.
        /// </summary>
        private readonly HashSet<string> fullQualitySymbols = new(StringComparer.Ordinal);
        /// <summary>
        /// One slot, so two first calls cannot both connect; the second waits and then subscribes.
        /// </summary>
        private readonly SemaphoreSlim connectGate = new(1, 1);
        private bool connected;

        internal WebSocketFeedLoop(
            MassiveApiConfiguration configuration,
            string dataDirectory,
            ILoggerFactory loggerFactory,
            HttpMessageHandler? httpMessageHandler,
            TimeProvider? timeProvider,
            Func<TimeSpan, CancellationToken, Task>? delay)
        {
            feedConfiguration = configuration;
            clock = timeProvider ?? TimeProvider.System;
            // The default delay uses the same clock, so an injected TimeProvider controls both the
            // feed time and the wait.
            delayAsync = delay ?? ((span, token) => Task.Delay(span, clock, token));
            Client = new MassiveWebSocketClient(configuration, loggerFactory.CreateLogger<MassiveWebSocketClient>(), clock);
        }

        internal MassiveWebSocketClient Client { get; }

        /// <summary>Connects to the asset family's stream with the first symbols, later ones join it.</summary>
        internal async Task SubscribeAsync(string assetFamily, string[] symbols, CancellationToken cancellationToken, bool fullQuality)
        {
            await connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!connected)
                {
                    await Client.ConnectAsync(assetFamily, symbols, cancellationToken).ConfigureAwait(false);
                    // Set only after ConnectAsync returns; if it throws, the next call tries to
                    // connect again.
                    connected = true;
                }
                else
                {
                    await Client.SubscribeAsync(symbols, cancellationToken).ConfigureAwait(false);
                }

                if (fullQuality)
                {
                    PromoteToFullQuality(symbols);
                }
            }
            finally
            {
                connectGate.Release();
            }
        }

        internal void PromoteToFullQuality(string[] symbols)
        {
            lock (fullQualitySymbols)
            {
                // UnionWith ignores duplicates, so promoting a symbol twice leaves one entry.
                fullQualitySymbols.UnionWith(symbols);
            }
        }

        internal async Task UnsubscribeAsync(string[] symbols, CancellationToken cancellationToken, bool reserved, bool fullQuality)
        {
            await Client.UnsubscribeAsync(symbols, cancellationToken).ConfigureAwait(false);
            // A symbol is dropped from the set only when unsubscribed with fullQuality true;
            // otherwise it stays.
            if (fullQuality)
            {
                lock (fullQualitySymbols)
                {
                    fullQualitySymbols.ExceptWith(symbols);
                }
            }
        }

        public void Dispose()
        {
            Client.Dispose();
            connectGate.Dispose();
        }
    }
}
