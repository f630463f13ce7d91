/*
 * Holds init-only settings for a replica Open API server, defaulting to a loopback endpoint on
 * port 5035 with caps on frame size and history counts, plus a record pairing a numeric symbol id
 * with its name.
 */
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
        /// Binding to loopback accepts connections only from the same machine.
        /// </summary>
        public IPEndPoint EndPoint { get; init; } = new(IPAddress.Loopback, 5035);
        public bool IsLiveAccount { get; init; }
        public IReadOnlyList<string> InitialSymbols { get; init; } = [];
        /// <summary>
        /// 4 * 1024 * 1024 is 4,194,304 bytes.
        /// </summary>
        public int MaxFrameBytes { get; init; } = 4 * 1024 * 1024;
        public int OrderHistoryLimit { get; init; } = 1000;
        public int TrendbarsLimit { get; init; } = 5000;
        public int TickDataLimit { get; init; } = 5000;
        public bool EnableExtendedHours { get; init; } = true;
    }
}

namespace WELVORO.CTrader.Replica
{
    public sealed record CTraderReplicaSymbol(long SymbolId, string SymbolName);
}
