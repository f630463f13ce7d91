using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.CTrader;
using Google.Protobuf;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Replica
{
    public sealed class CTraderReplicaOpenApiServerOptions
    {
        /// <summary>
        /// Loopback only, so by default only local clients can connect.
        /// </summary>
        public IPEndPoint EndPoint { get; init; } = new(IPAddress.Loopback, 5035);
        public bool IsLiveAccount { get; init; }
        public IReadOnlyList<string> InitialSymbols { get; init; } = [];
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes per frame.
        /// </summary>
        public int MaxFrameBytes { get; init; } = 4 * 1024 * 1024;
        public int OrderHistoryLimit { get; init; } = 1000;
        public int TrendbarsLimit { get; init; } = 5000;
        public int TickDataLimit { get; init; } = 5000;
        public bool EnableExtendedHours { get; init; } = true;
    }
}

namespace App.Trading
{
    internal sealed partial class OpenApiClient : IAsyncDisposable
    {
        private sealed partial class TickDataIterator : IEnumerable<ProtoOATickData>, IEnumerator<ProtoOATickData>
        {
            /// <summary>
            /// Not supported; call GetEnumerator again to restart.
            /// </summary>
            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current => current;

            IEnumerator<ProtoOATickData> IEnumerable<ProtoOATickData>.GetEnumerator()
            {
                TickDataIterator iterator;
                // Reuses this instance only for the first enumeration on the thread that created
                // it (state -2). A second or cross-thread enumeration gets a fresh iterator, so
                // two enumerations never share position.
                if (state == -2 && managedThreadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    iterator = this;
                }
                else
                {
                    iterator = new TickDataIterator(0);
                }

                // Every enumerator starts from the full source ranges, whichever instance is
                // returned.
                iterator.inputTicks = SourceRanges;
                return iterator;
            }

            IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<ProtoOATickData>)this).GetEnumerator();
        }

        private async Task PublishPayloadAsync(IMessage payload, ProtoOAPayloadType payloadType)
        {
            try
            {
                // Returns without sending once the writer is gone or the session is already
                // cancelled.
                if (messageWriter == null || cancellation.IsCancellationRequested)
                {
                    return;
                }

                await SendPayloadAsync(payload, payloadType, null, cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException or System.Net.Sockets.SocketException)
            {
                cancellation.Cancel();
            }
        }

        private async Task SendPayloadAsync(IMessage payload, ProtoOAPayloadType payloadType, string? clientMessageId, CancellationToken cancellationToken)
        {
            IMessage response = await SendAndReceiveAsync(payload, cancellationToken).ConfigureAwait(false);
            await (messageWriter ?? throw new InvalidOperationException(StringTable.StringEntry154())).WriteAsync(response, payloadType, clientMessageId, cancellationToken).ConfigureAwait(false);
        }

    }
}

namespace WELVORO.CTrader.Replica
{
    public sealed record CTraderReplicaSymbol(long SymbolId, string SymbolName);
}
