using OpenAPI.Net;

namespace App.Conversion;

/// <summary>The owner epoch, watermarks and views that the position cache's updates read.</summary>
internal sealed partial class PositionCache
{
    private long _ownerEpoch;
    /// <summary>Per position: the highest sequence, the newest update timestamp, and whether it closed.</summary>
    private readonly Dictionary<long, (long, long, bool)> _watermarks = new();
    /// <summary>Per position: the live update, when it was observed, and whether a sequenced close made it.</summary>
    private readonly Dictionary<long, (ProtoOAPosition, DateTime, bool)> _liveUpdates = new();
    private Dictionary<long, ProtoOAPosition> _reconciledPositions = new();

    public DateTime? ObservedAtUtc { get; private set; }

    /// <summary>A newer owner epoch drops what the previous owner saw.</summary>
    private void AdvanceOwnerEpoch(long ownerEpoch)
    {
        if (ownerEpoch <= _ownerEpoch)
            return;
        _ownerEpoch = ownerEpoch;
        _watermarks.Clear();
        _liveUpdates.Clear();
        _reconciledPositions = new Dictionary<long, ProtoOAPosition>();
        _lastReconciledAtUtc = null;
        _lastResetAtUtc = ObservedAtUtc;
    }

    private static bool IsTerminal(ProtoOAPosition position)
        => position.PositionStatus == ProtoOAPositionStatus.PositionStatusClosed;

    /// <summary>The candidate carries a strictly newer update than the snapshot's copy.</summary>
    private static bool Supersedes(ProtoOAPosition candidate, ProtoOAPosition snapshot)
        => candidate.UtcLastUpdateTimestamp > snapshot.UtcLastUpdateTimestamp;
}
