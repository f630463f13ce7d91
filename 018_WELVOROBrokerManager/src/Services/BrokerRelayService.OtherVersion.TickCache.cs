/*
 * Guards lease dispatch and pages cached tick data for relay clients. A request is validated, then
 * CacheTicks stores its whole tick array under a random token. Each GetCachedPage call returns one
 * page, retires the token it was given and, until the array is exhausted, issues a fresh one. The
 * counter vl rises by an array's length when it is cached and falls when that entry completes or
 * expires. Every read and write of vi and vl here happens under the vh lock, with expired entries
 * pruned first.
 */
using System.Security.Cryptography;
using WELVORO.Core.LiveBroker;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Ensures the glue connection is still registered and open, and still owns the lease bound to the session.
    /// </summary>
    private void EnsureLeaseDispatchable(BrokerRelayClientSession session, LeaseRegistration lease, GlueConnection glue, string method)
    {
        // ReferenceEquals rejects a glue or lease that was replaced under the same key, so a
        // caller's stale object fails even when the key is registered again.
        if (Volatile.Read(ref glue.Closed) != 0
            || !va.TryGetValue(glue.Key, out var registeredGlue)
            || !ReferenceEquals(registeredGlue, glue)
            || !vb.TryGetValue(lease.LeaseId, out var registeredLease)
            || !ReferenceEquals(registeredLease, lease)
            || !ReferenceEquals(registeredLease.Session, session))
        {
            throw new InvalidOperationException(
                $"{LeaseDispatchPrefix}{method}{LeaseDispatchLeaseInfix}{lease.LeaseId}{LeaseDispatchStaleSuffix}");
        }

        // Only state 0 may dispatch; the message reports the actual state.
        if (glue.State != 0)
        {
            throw new InvalidOperationException(
                $"{LeaseDispatchPrefix}{method}{LeaseDispatchStateInfix}{glue.State}{LeaseDispatchStateSuffix}");
        }

        // LeaseIds is read under glue.SyncRoot, the same lock used to guard that set.
        lock (glue.SyncRoot)
        {
            if (!glue.LeaseIds.Contains(lease.LeaseId))
                throw new InvalidOperationException(LeaseNotOwnedPrefix + lease.LeaseId + LeaseNotOwnedSuffix);
        }
    }

    /// <summary>
    /// Validates the time range, page size and continuation token of a tick data request.
    /// </summary>
    private static void ValidateTickDataRequest(long fromTimestamp, long toTimestamp, int pageSize, int quoteType, string? continuationToken)
    {
        // Equal endpoints pass, giving a span of zero.
        if (fromTimestamp < 0 || toTimestamp < fromTimestamp)
            throw new ArgumentOutOfRangeException(TickRangeParameterName);

        // The span must stay below 604800000; from 0 and to 604800000 is rejected.
        if (toTimestamp - fromTimestamp >= 604800000L)
            throw new ArgumentOutOfRangeException(TickSpanParameterName, TickSpanTooLongMessage);

        // Page size must be between 1 and 8192 inclusive.
        if (pageSize <= 0 || pageSize > 8192)
            throw new ArgumentOutOfRangeException(PageSizeParameterName);

        if (quoteType != 0)
            throw new InvalidOperationException(UnsupportedQuoteTypeMessage);

        // A null token starts a new query; a non-null one must be non-blank and at most 256
        // characters.
        if (continuationToken != null && (continuationToken.Length > 256 || string.IsNullOrWhiteSpace(continuationToken)))
            throw new ArgumentException(ContinuationSizeMessage, ContinuationTokenParameterName);
    }

    private InvalidOperationException CreateTickMemoryWaitTimeoutException(Exception? inner = null) =>
        new($"{TickMemoryWaitPrefix}{TickMemoryWaitTimeout.TotalSeconds.ToString(TickMemoryWaitSecondsFormat)}{TickMemoryWaitLimitInfix}{MaximumTotalCachedContinuationTicks.ToString(TickMemoryWaitLimitFormat)}{TickMemoryWaitSuffix}"
            + TickMemoryWaitHint, inner);

    private string CacheTicks(string leaseId, LiveBrokerTickDataRequest request, (long Timestamp, long Tick)[] ticks)
    {
        lock (vh)
        {
            PruneExpiredContinuations(DateTime.UtcNow);
            // checked throws OverflowException before any entry is added, leaving vi and vl
            // unchanged.
            var candidateTotal = checked(vl + ticks.Length);

            string token;
            do
            {
                // 32 random bytes give a 64-character hex token; the loop retries on the unlikely
                // clash with a live token.
                token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            }
            while (vi.ContainsKey(token));

            vi.Add(token, new TickContinuation
            {
                LeaseId = leaseId,
                SymbolId = request.SymbolId,
                QuoteType = request.QuoteType,
                FromTimestamp = request.FromTimestamp,
                ToTimestamp = request.ToTimestamp,
                PageSize = request.PageSize,
                Ticks = ticks,
                ExpiresAtUtc = DateTime.UtcNow.Add(uj)
            });
            vl = candidateTotal;

            return token;
        }
    }

    private LiveBrokerTickDataResponse GetCachedPage(string leaseId, LiveBrokerTickDataRequest request)
    {
        lock (vh)
        {
            var now = DateTime.UtcNow;
            PruneExpiredContinuations(now);

            // A token owned by another lease fails with the same message as a missing one, so
            // tokens cannot be probed across leases.
            if (!vi.TryGetValue(request.ContinuationToken!, out var continuation) ||
                !string.Equals(continuation.LeaseId, leaseId, StringComparison.Ordinal))
                throw new InvalidOperationException(TickContinuationNotFoundMessage);

            // Follow-up requests must repeat the original scope exactly, page size included, or
            // the token is refused and stays cached.
            if (continuation.SymbolId != request.SymbolId ||
                continuation.FromTimestamp != request.FromTimestamp ||
                continuation.ToTimestamp != request.ToTimestamp ||
                continuation.QuoteType != request.QuoteType ||
                continuation.PageSize != request.PageSize)
            {
                throw new InvalidOperationException(TickContinuationScopeMismatchMessage);
            }

            // With 20 ticks, page size 8 and NextIndex 16, this yields 4, the final page.
            var pageLength = Math.Min(continuation.PageSize, continuation.Ticks.Length - continuation.NextIndex);
            var ticks = new List<LiveBrokerTickDto>(pageLength);
            for (var i = 0; i < pageLength; i++)
            {
                var sample = continuation.Ticks[continuation.NextIndex + i];
                ticks.Add(new LiveBrokerTickDto { Timestamp = sample.Timestamp, Tick = sample.Tick });
            }

            continuation.NextIndex += pageLength;
            // Tokens are single-use: a replayed token fails on the lookup above.
            vi.Remove(request.ContinuationToken!);

            var isComplete = continuation.NextIndex == continuation.Ticks.Length;

            if (isComplete)
            {
                // vl was raised by the full array length in CacheTicks, so the whole length is
                // released here and the continuation is dropped.
                vl -= continuation.Ticks.Length;
                return new LiveBrokerTickDataResponse
                {
                    Ticks = ticks,
                    HasMore = false
                };
            }

            string nextToken;
            do
            {
                nextToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            }
            while (vi.ContainsKey(nextToken));

            vi.Add(nextToken, continuation);
            // Each served page extends the expiry from now.
            continuation.ExpiresAtUtc = now.Add(uj);

            return new LiveBrokerTickDataResponse
            {
                Ticks = ticks,
                HasMore = true,
                ContinuationToken = nextToken
            };
        }
    }

    private void PruneExpiredContinuations()
    {
        // When vt is set, pruning is skipped without taking the lock.
        if (vt)
            return;

        lock (vh)
        {
            PruneExpiredContinuations(DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Callers must already hold vh, because this changes both vi and vl.
    /// </summary>
    private void PruneExpiredContinuations(DateTime utcNow)
    {
        // Keys are copied into a list first, since removing entries while enumerating the
        // dictionary would throw.
        var expired = vi
            .Where(pair => pair.Value.ExpiresAtUtc <= utcNow)
            .Select(pair => pair.Key)
            .ToList();

        foreach (var token in expired)
        {
            vl -= vi[token].Ticks.Length;
            vi.Remove(token);
        }
    }
}
