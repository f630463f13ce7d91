/*
 * Keeps a lock-guarded, file-backed index that ties entry orders to their protection orders, close
 * orders, close-volume allocations, in-flight client orders and pending follow-ups. The
 * constructor loads the file into six dictionaries, and each mutating method changes them under
 * the shared lock and then rewrites the whole file through Save. Lookups read the same
 * dictionaries under that lock. Records are replaced with `with` copies rather than changed in
 * place, so a record handed to a caller does not change under it.
 */
using System.Text.Json;
using WELVORO.Core.IO;

namespace Trading;

internal sealed class OrderLinkStore
{
    private readonly string filePath;

    /// <summary>
    /// Single lock shared by every public member. Save does not take it itself, so it must only be
    /// called while this lock is held.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Main link table keyed by entry order id. Each value carries that entry's protection ids,
    /// close ids and close allocations.
    /// </summary>
    private readonly Dictionary<long, OrderBracket> byIdentityOrderId = [];

    /// <summary>
    /// In-flight orders keyed by client order id, compared ordinally so case differences give
    /// different keys.
    /// </summary>
    private readonly Dictionary<string, OrderReference> inFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Follow-ups that already have a close order id, keyed by it. Saved as PendingFollowUps.
    /// </summary>
    private readonly Dictionary<long, CloseOrder> unassigned = [];

    /// <summary>
    /// Follow-ups still waiting for a close order id, keyed by client order id. Saved as
    /// UnassignedFollowUps.
    /// </summary>
    private readonly Dictionary<string, CloseOrder> unassignedByClient = new(StringComparer.Ordinal);

    /// <summary>
    /// Reverse index from protection order id back to its entry order id. It is rebuilt from the
    /// links on Load.
    /// </summary>
    private readonly Dictionary<long, long> entryOrderIdsByProtectionId = [];

    /// <summary>
    /// Close order id to contract id. On Load it is filled first from link close ids and
    /// allocations, then from ContractCloses.
    /// </summary>
    private readonly Dictionary<long, long> conidsByCloseOrderId = [];

    public OrderLinkStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        this.filePath = filePath;
        Load();
    }

    /// <summary>
    /// Clears every index before checking that the file exists, so a missing file leaves an empty
    /// store rather than stale data. Records with a non-positive id or a blank client id are
    /// dropped. A later record with the same key overwrites an earlier one.
    /// </summary>
    public void Load()
    {
        lock (gate)
        {
            byIdentityOrderId.Clear();
            inFlight.Clear();
            unassigned.Clear();
            unassignedByClient.Clear();
            entryOrderIdsByProtectionId.Clear();
            conidsByCloseOrderId.Clear();

            if (!File.Exists(filePath)) return;

            try
            {
                var snapshot = JsonSerializer.Deserialize<CloseLedger>(
                    File.ReadAllText(filePath),
                    OrderJsonContext.Default.OrderLinkStoreSnapshot);
                if (snapshot is null) return;

                var links = snapshot.Links ?? [];
                foreach (var link in links)
                {
                    if (link.EntryOrderId <= 0) continue;
                    byIdentityOrderId[link.EntryOrderId] = link;
                    foreach (var protectionId in link.ProtectionOrderIds ?? [])
                    {
                        if (protectionId > 0)
                            entryOrderIdsByProtectionId[protectionId] = link.EntryOrderId;
                    }
                    foreach (var closeId in link.CloseOrderIds ?? [])
                    {
                        if (closeId > 0)
                            conidsByCloseOrderId[closeId] = link.Conid;
                    }
                    foreach (var allocation in link.CloseAllocations ?? [])
                    {
                        if (allocation.CloseOrderId > 0)
                            conidsByCloseOrderId[allocation.CloseOrderId] = link.Conid;
                    }
                }
                // Runs after the link loop, so an explicit contract entry wins. For example, if
                // link conid 10 lists close 55 and ContractCloses maps 55 to 12, then 55 ends up
                // as 12.
                foreach (var contractClose in snapshot.ContractCloses ?? [])
                {
                    if (contractClose.CloseOrderId > 0 && contractClose.Conid > 0)
                        conidsByCloseOrderId[contractClose.CloseOrderId] = contractClose.Conid;
                }

                foreach (var order in snapshot.InFlight ?? [])
                {
                    if (!string.IsNullOrWhiteSpace(order.ClientOrderId))
                        inFlight[order.ClientOrderId] = order;
                }
                foreach (var follow in snapshot.PendingFollowUps ?? [])
                {
                    if (follow.CloseOrderId > 0)
                        unassigned[follow.CloseOrderId] = follow;
                }
                foreach (var follow in snapshot.UnassignedFollowUps ?? [])
                {
                    if (!string.IsNullOrWhiteSpace(follow.ClientOrderId))
                        unassignedByClient[follow.ClientOrderId] = follow;
                }
            }
            catch (JsonException)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// For a known entry, only Label and Comment change, and only when the new value is non-null.
    /// Conid, side, creation time and the id lists stay as first recorded.
    /// </summary>
    public void UpsertLink(long identityOrderId, long conid, int side, string? label, string? comment)
    {
        if (identityOrderId <= 0) return;

        lock (gate)
        {
            if (byIdentityOrderId.TryGetValue(identityOrderId, out var existing))
            {
                byIdentityOrderId[identityOrderId] = existing with
                {
                    Label = label ?? existing.Label,
                    Comment = comment ?? existing.Comment,
                };
                Save();
                return;
            }

            byIdentityOrderId[identityOrderId] = new OrderBracket(
                identityOrderId,
                conid,
                side,
                label,
                comment,
                [],
                [],
                DateTime.UtcNow.Ticks,
                null);
            Save();
        }
    }

    /// <summary>
    /// Creates the link on first use, then appends the protection id if it is absent. For example,
    /// [5,7] plus 9 gives [5,7,9], and adding 7 again leaves the array as it is. The reverse index
    /// and the save still run in both cases.
    /// </summary>
    public void AddProtectionOrderId(long identityOrderId, long conid, int side, long protectionOrderId, string? label = null, string? comment = null)
    {
        if (identityOrderId <= 0 || protectionOrderId <= 0) return;

        lock (gate)
        {
            if (!byIdentityOrderId.TryGetValue(identityOrderId, out var existing))
            {
                existing = new OrderBracket(
                    identityOrderId,
                    conid,
                    side,
                    label,
                    comment,
                    [],
                    [],
                    DateTime.UtcNow.Ticks,
                    null);
            }

            var ids = existing.ProtectionOrderIds;
            if (ids is null || !ids.Contains(protectionOrderId))
            {
                // Builds a copy one slot longer rather than resizing. The old array may still be
                // held by records already returned to callers.
                var next = new long[(ids?.Length ?? 0) + 1];
                ids?.CopyTo(next, 0);
                next[^1] = protectionOrderId;
                byIdentityOrderId[identityOrderId] = existing with { ProtectionOrderIds = next };
            }

            entryOrderIdsByProtectionId[protectionOrderId] = identityOrderId;
            Save();
        }
    }

    /// <summary>
    /// Skips the file write when the mapping is already the same.
    /// </summary>
    public void SetCloseConid(long orderId, long conid)
    {
        if (orderId <= 0 || conid <= 0) return;

        lock (gate)
        {
            if (conidsByCloseOrderId.TryGetValue(orderId, out var current) && current == conid) return;
            conidsByCloseOrderId[orderId] = conid;
            Save();
        }
    }

    public void SetCloseConidWithIds(long orderId, long conid, IEnumerable<long> relatedOrderIds, int side = 0)
        => SetCloseConid(orderId, conid);

    /// <summary>
    /// Calls with a non-positive close id, entry id or volume are ignored. A non-positive conid
    /// still records the allocation but leaves the contract index untouched.
    /// </summary>
    public void AddCloseAllocation(long closeOrderId, long conid, long identityOrderId, long allocatedVolume, int side = 0)
    {
        if (closeOrderId <= 0 || identityOrderId <= 0 || allocatedVolume <= 0) return;

        lock (gate)
        {
            if (conid > 0)
                conidsByCloseOrderId[closeOrderId] = conid;

            if (!byIdentityOrderId.TryGetValue(identityOrderId, out var existing))
            {
                // A link created here has no label or comment. It takes its conid and side from
                // the arguments.
                existing = new OrderBracket(
                    identityOrderId,
                    conid,
                    side,
                    null,
                    null,
                    [],
                    [],
                    DateTime.UtcNow.Ticks,
                    null);
            }

            // Allocations are merged per close order by keeping the larger volume, not by adding.
            // For example, 3 then 2 stays 3, and 3 then 5 becomes 5. Repeated reports for one
            // close order therefore never inflate the total.
            var allocations = existing.CloseAllocations?.ToList() ?? [];
            var index = allocations.FindIndex(allocation => allocation.CloseOrderId == closeOrderId);
            if (index < 0) allocations.Add(new CloseOrderAllocation(closeOrderId, allocatedVolume));
            else allocations[index] = new CloseOrderAllocation(closeOrderId, Math.Max(allocations[index].AllocatedVolume, allocatedVolume));

            var ids = existing.CloseOrderIds;
            if (ids is null || !ids.Contains(closeOrderId))
            {
                var next = new long[(ids?.Length ?? 0) + 1];
                ids?.CopyTo(next, 0);
                next[^1] = closeOrderId;
                ids = next;
            }

            byIdentityOrderId[identityOrderId] = existing with
            {
                CloseOrderIds = ids,
                CloseAllocations = allocations.ToArray(),
            };
            Save();
        }
    }

    /// <summary>
    /// Sums positive allocations per entry, leaving out one close order so callers can measure what
    /// other closes already hold. Entries with no positive total are absent from the result.
    /// </summary>
    public Dictionary<long, long> GetAllocatedVolumes(IEnumerable<long> identityOrderIds, long excludedCloseOrderId = 0)
    {
        lock (gate)
        {
            var result = new Dictionary<long, long>();
            // Distinct stops an entry listed twice from being counted twice.
            foreach (var identityOrderId in identityOrderIds.Distinct())
            {
                if (!byIdentityOrderId.TryGetValue(identityOrderId, out var link)) continue;
                var allocations = link.CloseAllocations;
                if (allocations is null || allocations.Length == 0) continue;

                long allocated = 0;
                foreach (var allocation in allocations)
                {
                    if (allocation.CloseOrderId == excludedCloseOrderId) continue;
                    if (allocation.AllocatedVolume <= 0) continue;
                    // Checked arithmetic makes an overflowing total throw OverflowException
                    // instead of wrapping to a negative value.
                    allocated = checked(allocated + allocation.AllocatedVolume);
                }
                if (allocated > 0) result[identityOrderId] = allocated;
            }
            return result;
        }
    }

    public long GetTotalAllocatedVolume(IEnumerable<long> identityOrderIds, long excludedCloseOrderId = 0)
        => GetAllocatedVolumes(identityOrderIds, excludedCloseOrderId).Values.Sum();

    /// <summary>
    /// Gathers close ids across the given entries with duplicates removed. The order of the
    /// returned array is not defined.
    /// </summary>
    public long[] GetCloseOrderIds(IEnumerable<long> identityOrderIds)
    {
        lock (gate)
        {
            HashSet<long> result = [];
            foreach (var identityOrderId in identityOrderIds)
            {
                if (!byIdentityOrderId.TryGetValue(identityOrderId, out var link)) continue;
                foreach (var closeId in link.CloseOrderIds ?? [])
                {
                    if (closeId <= 0) continue;
                    result.Add(closeId);
                }
            }

            return [.. result];
        }
    }

    /// <summary>
    /// Looks only in the protection-to-entry index, so close ids recorded through allocations or
    /// contract mappings are not found here.
    /// </summary>
    public bool TryGetEntryIdForClose(long orderId, out long identityOrderId)
    {
        lock (gate) return entryOrderIdsByProtectionId.TryGetValue(orderId, out identityOrderId);
    }

    public bool TryGetLink(long identityOrderId, out OrderBracket link)
    {
        lock (gate) return byIdentityOrderId.TryGetValue(identityOrderId, out link!);
    }

    /// <summary>
    /// Sorting by creation time, then by entry id, gives a stable oldest-first order even when two
    /// links share a timestamp.
    /// </summary>
    public OrderBracket[] GetLinksByConid(long conid, int? side = null)
    {
        lock (gate)
        {
            return [.. byIdentityOrderId.Values
                .Where(link => link.Conid == conid && (side is null || link.Side == side.Value))
                .OrderBy(link => link.CreatedUtcTicks)
                .ThenBy(link => link.EntryOrderId)];
        }
    }

    public long[] GetProtectionOrderIds(long identityOrderId)
    {
        lock (gate)
        {
            return byIdentityOrderId.TryGetValue(identityOrderId, out var link)
                ? link.ProtectionOrderIds.ToArray()
                : [];
        }
    }

    /// <summary>
    /// Keeps the input ids that belong to the contract, first by protection id through the owning
    /// link, then by the close-order contract index. For example, with conid 10, an id known as a
    /// protection of a conid-10 link is kept without checking the second index.
    /// </summary>
    public long[] GetMatchingCloseOrderIds(long conid, IReadOnlyList<long> orderIds)
    {
        if (orderIds.Count == 0) return [];

        lock (gate)
        {
            List<long> result = [];
            foreach (var orderId in orderIds)
            {
                if (entryOrderIdsByProtectionId.TryGetValue(orderId, out var identityOrderId)
                    && byIdentityOrderId.TryGetValue(identityOrderId, out var link)
                    && link.Conid == conid)
                {
                    result.Add(orderId);
                    continue;
                }

                if (conidsByCloseOrderId.TryGetValue(orderId, out var closeConid) && closeConid == conid)
                    result.Add(orderId);
            }

            // Distinct keeps the first occurrence of each id and drops repeats from the input.
            return [.. result.Distinct()];
        }
    }

    /// <summary>
    /// Replaces any existing record for the client id outright, which also resets its creation
    /// time.
    /// </summary>
    public void UpsertInFlight(string clientOrderId, long conid, string? label, long? nativeOrderId = null)
    {
        lock (gate)
        {
            inFlight[clientOrderId] = new OrderReference(
                clientOrderId,
                conid,
                label,
                nativeOrderId,
                DateTime.UtcNow.Ticks);
            Save();
        }
    }

    /// <summary>
    /// An unknown client id is a no-op and does not save.
    /// </summary>
    public void SetInFlightNativeOrderId(string clientOrderId, long nativeOrderId)
    {
        lock (gate)
        {
            if (!inFlight.TryGetValue(clientOrderId, out var existing)) return;
            inFlight[clientOrderId] = existing with { NativeOrderId = nativeOrderId };
            Save();
        }
    }

    public void RemoveInFlight(string clientOrderId)
    {
        lock (gate)
        {
            if (!inFlight.Remove(clientOrderId)) return;
            Save();
        }
    }

    public void RemoveInFlightByNativeOrderId(long nativeOrderId)
    {
        lock (gate)
        {
            // The matching keys are copied to an array before removal, because removing from a
            // dictionary while enumerating it throws.
            var clientOrderIds = inFlight.Values
                .Where(order => order.NativeOrderId == nativeOrderId)
                .Select(order => order.ClientOrderId)
                .ToArray();
            if (clientOrderIds.Length == 0) return;

            foreach (var clientOrderId in clientOrderIds)
                inFlight.Remove(clientOrderId);
            Save();
        }
    }

    /// <summary>
    /// Which match is returned depends on dictionary enumeration order, not on creation time. A
    /// null conid matches any entry.
    /// </summary>
    public OrderReference? FindInFlightByConid(long? conid = null)
    {
        lock (gate)
        {
            return inFlight.Values.FirstOrDefault(order => conid is null || order.Conid == conid);
        }
    }

    public OrderReference[] GetInFlightByConid(long? conid = null)
    {
        lock (gate)
        {
            return [.. inFlight.Values.Where(order => conid is null || order.Conid == conid)];
        }
    }

    /// <summary>
    /// Storing by close id also removes any waiting copy under the same client id, so one follow-up
    /// is not held in both tables.
    /// </summary>
    public void SetFollowUp(CloseOrder follow)
    {
        lock (gate)
        {
            unassigned[follow.CloseOrderId] = follow;
            if (!string.IsNullOrWhiteSpace(follow.ClientOrderId))
                unassignedByClient.Remove(follow.ClientOrderId);
            Save();
        }
    }

    /// <summary>
    /// The close id is forced to 0 and the client id to the key, so a later AssignFollowUp can fill
    /// in the real close id.
    /// </summary>
    public void AddUnassignedFollowUp(string clientOrderId, CloseOrder follow)
    {
        if (string.IsNullOrWhiteSpace(clientOrderId)) return;

        lock (gate)
        {
            unassignedByClient[clientOrderId] = follow with
            {
                CloseOrderId = 0,
                ClientOrderId = clientOrderId,
            };
            Save();
        }
    }

    /// <summary>
    /// Moves a waiting follow-up to the close-keyed table. It returns false and writes nothing when
    /// the client id has no waiting entry.
    /// </summary>
    public bool AssignFollowUp(string clientOrderId, long closeOrderId)
    {
        if (string.IsNullOrWhiteSpace(clientOrderId) || closeOrderId <= 0) return false;

        lock (gate)
        {
            if (!unassignedByClient.Remove(clientOrderId, out var pending))
                return false;

            unassigned[closeOrderId] = pending with
            {
                CloseOrderId = closeOrderId,
                ClientOrderId = clientOrderId,
            };

            Save();
            return true;
        }
    }

    public void RemoveUnassignedFollowUp(string clientOrderId)
    {
        if (string.IsNullOrWhiteSpace(clientOrderId)) return;
        lock (gate)
        {
            if (!unassignedByClient.Remove(clientOrderId)) return;
            Save();
        }
    }

    public void RemoveFollowUp(long closeOrderId)
    {
        lock (gate)
        {
            if (!unassigned.Remove(closeOrderId)) return;
            Save();
        }
    }

    /// <summary>
    /// Reads only the close-keyed follow-ups. Entries still waiting on a client id are not
    /// included.
    /// </summary>
    public CloseOrder[] GetFollowUpsByConid(long? conid = null)
    {
        lock (gate)
        {
            return [.. unassigned.Values.Where(follow => conid is null || follow.Conid == conid)];
        }
    }

    /// <summary>
    /// Rewrites the whole snapshot on every change and creates the directory first when the path
    /// has one. It blocks the calling thread on the asynchronous write while the lock is still
    /// held.
    /// </summary>
    private void Save()
    {
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Every collection is sorted by a key, so the same state always serializes to the same
        // text. The leading 1 is the snapshot's first constructor argument.
        var snapshot = new CloseLedger(
            1,
            [.. byIdentityOrderId.Values.OrderBy(link => link.EntryOrderId)],
            [.. inFlight.Values.OrderBy(order => order.CreatedUtcTicks)],
            [.. unassigned.Values.OrderBy(follow => follow.CloseOrderId)],
            [.. conidsByCloseOrderId.OrderBy(item => item.Key).Select(item => new CloseOrderContract(item.Key, item.Value))],
            [.. unassignedByClient.Values.OrderBy(follow => follow.CreatedUtcTicks)]);

        var text = JsonSerializer.Serialize(
            snapshot,
            OrderJsonContext.Default.OrderLinkStoreSnapshot);
        DurableAtomicFile.WriteAllTextAsync(filePath, text, CancellationToken.None).GetAwaiter().GetResult();
    }
}
