using WELVORO.Api.Models;

namespace App.Conversion;

/// <summary>The per-account caches, the stream id and the revision copy that BuildSnapshot reads.</summary>
internal sealed partial class FleetSnapshotBuilder
{
    /// <summary>Per scope: the hash of the account as last serialised, and the DTO handed out for it.</summary>
    private readonly Dictionary<string, (string, BrokerPositionAccountDto)> _accountCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _accountRevisions = new(StringComparer.Ordinal);
    /// <summary>Names this builder's revision sequence, so a client sees a restart as a new stream.</summary>
    private readonly string _streamId = Guid.NewGuid().ToString("N");

    private static BrokerPositionAccountDto WithRevision(BrokerPositionAccountDto account, long revision) => new()
    {
        ScopeId = account.ScopeId,
        AccountKey = account.AccountKey,
        AccountId = account.AccountId,
        AccountMode = account.AccountMode,
        AccountProfileId = account.AccountProfileId,
        BrokerId = account.BrokerId,
        RunningOn = account.RunningOn,
        ReportedBySessionIds = account.ReportedBySessionIds,
        Positions = account.Positions,
        Revision = revision
    };
}
