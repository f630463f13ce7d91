/*
 * Runs a mutation only while the session holds mutation authority on its upstream, and reports
 * upstream failures. The authority check and the start of the dispatch happen together under the
 * upstream's MutationDispatchRoot lock. The dispatch token is linked to the caller's token and to
 * MutationAuthorityCts, so cancelling either cancels an in-flight mutation.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task DispatchMutationAsync(
        string commandType,
        UpstreamSession upstream,
        BrokerRelayClientSession session,
        MutationRequest request,
        CancellationToken ct,
        Func<CancellationToken, Task> mutationDispatchOperation)
    {
        // The test hook is awaited before the lock, since C# forbids await inside a lock block.
        Func<string, Task>? beforeMutationDispatch = BeforeMutationDispatchForTesting;
        if (beforeMutationDispatch != null)
        {
            await beforeMutationDispatch(commandType);
        }

        Task dispatchTask;
        CancellationTokenSource mutationCts;
        lock (upstream.MutationDispatchRoot)
        {
            EnsureMutationAuthority(session, request, upstream, commandType);
            mutationCts = CancellationTokenSource.CreateLinkedTokenSource(ct, upstream.MutationAuthorityCts.Token);
            try
            {
                // Only the start of the operation runs under the lock; the await happens after the
                // lock is released.
                dispatchTask = mutationDispatchOperation(mutationCts.Token);
            }
            catch
            {
                // Disposed here only if starting throws; otherwise the finally below disposes it.
                mutationCts.Dispose();
                throw;
            }
        }

        try
        {
            await dispatchTask;
            // Reached only if the dispatch completed without throwing.
            await CompleteMutationDispatchAsync(upstream, commandType, false, ct);
        }
        finally
        {
            mutationCts.Dispose();
        }
    }

    private async Task ReportUpstreamFailureAsync(UpstreamSession upstream, Exception exception, int failureCount)
    {
        try
        {
            try
            {
                await RecordRelayEventAsync(
                    hd.jz.FZ(),
                    hd.jz.dz(),
                    hd.jz.fA(),
                    null,
                    null,
                    upstream.Key,
                    null,
                    null,
                    null,
                    exception.Message,
                    null,
                    null,
                    JsonSerializer.Serialize(new EventDetails<int>(failureCount)));
            }
            finally
            {
                // Runs even if recording the event throws; that error is logged below.
                await StopUpstreamAsync(upstream);
            }
        }
        catch (Exception ex)
        {
            // Catches errors from both recording and stopping, so reporting never throws to its
            // caller.
            _logger.LogError(ex, hd.jz.fa(), upstream.Key);
        }
    }
}
