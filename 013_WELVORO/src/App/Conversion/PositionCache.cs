/*
 * Keeps one merged, ordered view of an account's positions by layering accepted live position
 * events over the latest reconcile snapshot. ShouldApplyUpdate filters each event against a
 * per-position watermark and stores it as a cloned live entry. ReconcilePositions rebuilds the
 * snapshot and drops live entries observed no later than it. Both paths ignore calls whose owner
 * epoch is below _ownerEpoch and move ObservedAtUtc forward only, and GetPositions returns clones
 * sorted by position id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenAPI.Net;

namespace App.Conversion;

/// <summary>
/// Read-only position cache for one OpenAPI account that merges live position events with
/// reconcile snapshots and rejects updates from stale owner epochs.
/// </summary>
internal sealed partial class PositionCache
{
    private DateTime? _lastReconciledAtUtc;
    private DateTime? _lastResetAtUtc;

    /// <summary>
    /// Returns true only when the event was stored. A position with no watermark reads as (0, 0,
    /// false), so its first event always passes.
    /// </summary>
    public bool ShouldApplyUpdate(ProtoOAPosition position, DateTime observedAtUtc, long ownerEpoch, long sequence = 0)
    {
        if (ownerEpoch < _ownerEpoch)
        {
            return false;
        }

        AdvanceOwnerEpoch(ownerEpoch);

        var positionId = position.PositionId;
        if (_watermarks.TryGetValue(positionId, out var watermark))
        {
            // Once a terminal update is recorded for an id, every later event for it is rejected.
            if (watermark.Item3)
            {
                return false;
            }

            // With a sequence, ordering is by sequence; otherwise by timestamp. With watermark (5,
            // 1000), sequence 5 is rejected and 6 accepted; sequence 0 with timestamp 1000 is
            // rejected and 1001 accepted.
            if (sequence > 0)
            {
                if (sequence <= watermark.Item1)
                {
                    return false;
                }
            }
            else if (sequence == 0 && position.UtcLastUpdateTimestamp <= watermark.Item2)
            {
                return false;
            }
        }

        // Max keeps both watermarks monotonic, so a timestamp-only event never lowers the stored
        // sequence.
        _watermarks[positionId] = (
            Math.Max(sequence, watermark.Item1),
            Math.Max(position.UtcLastUpdateTimestamp, watermark.Item2),
            IsTerminal(position));

        _liveUpdates[positionId] = (
            position.Clone(),
            observedAtUtc,
            sequence > 0 && position.PositionStatus == ProtoOAPositionStatus.PositionStatusClosed);

        if (!ObservedAtUtc.HasValue || observedAtUtc > ObservedAtUtc.Value)
        {
            ObservedAtUtc = observedAtUtc;
        }

        return true;
    }

    public IReadOnlyList<ProtoOAPosition> ReconcilePositions(ProtoOAReconcileRes response, DateTime observedAtUtc, long ownerEpoch)
    {
        if (ownerEpoch < _ownerEpoch)
        {
            return GetPositions();
        }

        AdvanceOwnerEpoch(ownerEpoch);

        // A snapshot older than the last one applied is ignored; an equal time is processed again.
        if (_lastReconciledAtUtc.HasValue && !(observedAtUtc >= _lastReconciledAtUtc.Value))
        {
            return GetPositions();
        }

        _lastReconciledAtUtc = observedAtUtc;

        var positions = new Dictionary<long, ProtoOAPosition>();
        // Entries with a position id of zero or less are dropped from the snapshot.
        foreach (var position in response.Position.Where(candidate => candidate.PositionId > 0))
        {
            var positionId = position.PositionId;
            var selected = position;

            if (_watermarks.ContainsKey(positionId)
                && _reconciledPositions.TryGetValue(positionId, out var previous)
                && Supersedes(previous, position))
            {
                selected = previous;
            }
            else if (_liveUpdates.TryGetValue(positionId, out var live)
                && !IsTerminal(live.Item1)
                && Supersedes(live.Item1, position))
            {
                selected = live.Item1;
            }

            positions[positionId] = selected.Clone();
        }

        _reconciledPositions = positions;

        // Live entries observed at or before the snapshot time are treated as covered by it and
        // removed.
        var supersededIds = _liveUpdates
            .Where(entry => entry.Value.Item2 <= observedAtUtc)
            .Select(entry => entry.Key)
            .ToArray();
        foreach (var positionId in supersededIds)
        {
            _liveUpdates.Remove(positionId);
        }

        if (!ObservedAtUtc.HasValue || observedAtUtc > ObservedAtUtc.Value)
        {
            ObservedAtUtc = observedAtUtc;
        }

        return GetPositions();
    }

    private IReadOnlyList<ProtoOAPosition> GetPositions()
    {
        var positions = _reconciledPositions.ToDictionary(entry => entry.Key, entry => entry.Value);

        foreach (var (positionId, live) in _liveUpdates)
        {
            // An unflagged live entry loses to a snapshot copy with a newer timestamp; otherwise a
            // terminal entry removes the position and any other replaces it.
            if (!live.Item3
                && positions.TryGetValue(positionId, out var existing)
                && existing.UtcLastUpdateTimestamp > live.Item1.UtcLastUpdateTimestamp)
            {
                continue;
            }

            if (IsTerminal(live.Item1))
            {
                positions.Remove(positionId);
            }
            else
            {
                positions[positionId] = live.Item1.Clone();
            }
        }

        return positions.Values.OrderBy(position => position.PositionId).ToArray();
    }
}
