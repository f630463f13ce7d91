using OpenAPI.Net;
using WELVORO.Core.Configuration;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Configuration;

namespace WELVORO.Api.Endpoints;

public static partial class CTraderIdentityEndpoints
{
    /// <summary>
    /// The reconnect's steps: the code exchange, the trading-scope probe, the discovery cache drop
    /// and the seeding of the new tokens. A registered instance replaces the built-in ones.
    /// </summary>
    public sealed class CTraderOperations
    {
        public required Func<CTraderApiConfiguration, string, string, CancellationToken, Task<CTraderOAuthTokens>> Exchange { get; init; }
        public required Func<string, CancellationToken, Task<IReadOnlyList<ProtoOACtidTraderAccount>>> ProbeWithTradingScope { get; init; }
        public required Action InvalidateDiscovery { get; init; }
        public required Func<CTraderConfiguration, string, string, CancellationToken, Task> Seed { get; init; }
    }

    /// <summary>A credential profile id, trimmed; blank counts as none.</summary>
    private static string? NormalizeProfile(string? profile) =>
        string.IsNullOrWhiteSpace(profile) ? null : profile.Trim();
}
