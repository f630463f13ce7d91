/*
 * Stops tracking one position target by flagging its key as stopping and clearing its entries from
 * every per-target cache and map. It then rebuilds the pending position and order queues without
 * that key's events, all while holding both locks.
 */
using System;
using System.Collections.Generic;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using OpenAPI.Net;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private void RemoveTarget(PositionKey shorName)
    {
        // Both locks stay held for the whole removal, so caches, maps and queues change together.
        lock (outerLock)
        {
            lock (executionLock)
            {
                // The flag is set on the key object itself, so any code holding this same instance
                // can see it.
                shorName.isStopping = true;
                positionCaches.Remove(shorName);
                dealCaches.Remove(shorName);
                errorByTarget.TryRemove(shorName, out _);
                activeTargets.TryRemove(shorName, out _);
                lastSeenByTarget.TryRemove(shorName, out _);
                flaggedTargets.TryRemove(shorName, out _);
                reconcileByTarget.Remove(shorName);

                // Drain the position queue: keep events for other targets, discard this target's.
                var posItems = new List<(PositionKey Key, ProtoOAPosition Pos, DateTime EventTime, long SeqNum, long LogBuild)>();
                while (pendingPositions.TryDequeue(out var item))
                {
                    // This compares references, so only events carrying this exact key instance
                    // are dropped, and an equal but distinct key keeps its events.
                    if ((object)item.Key != (object)shorName)
                        posItems.Add(item);
                }
                // Surviving events are put back in their original dequeue order.
                foreach (var item in posItems)
                    pendingPositions.Enqueue(item);

                // Drain the order queue: same treatment.
                var ordItems = new List<(PositionKey Key, ProtoOAOrder Order, bool IsUpdate, DateTime EventTime, long SeqNum)>();
                while (orderUpdateQueue.TryDequeue(out var item))
                {
                    if ((object)item.Key != (object)shorName)
                        ordItems.Add(item);
                }
                foreach (var item in ordItems)
                    orderUpdateQueue.Enqueue(item);
            }
        }
    }
}
