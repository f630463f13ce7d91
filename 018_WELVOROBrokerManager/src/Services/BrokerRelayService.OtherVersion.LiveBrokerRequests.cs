/*
 * Forwards live broker requests for a client session and logs each one. A request is tracked for
 * its session and sent. The call then waits until any pending response has been sent. The request
 * is untracked however the call ends. Helpers find a session's lease to read the upstream
 * transport generation or to force an upstream failure. They also route portfolio position
 * adjustments to the lease's broker client and limit cash flow history time ranges.
 */
using System.Collections.Concurrent;
using WELVORO.Core.Brokers;
using WELVORO.Core.LiveBroker;
using WELVORO.Licensing.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task<LiveBrokerWsResponse> SendLiveBrokerRequestAsync(
        BrokerRelayClientSession session,
        LiveBrokerWsRequest request,
        CancellationToken cancellationToken)
    {
        var tracking = TrackLiveBrokerRequest(session, request);
        var caller = GetLiveBrokerCaller();
        _logger.LogDebug(
            BrokerRelayText.SendingLiveBrokerRelayRequest,
            request.Id,
            request.Action,
            request.LeaseId ?? "(none)",
            caller);
        try
        {
            var response = await SendLiveBrokerRequestCoreAsync(session, request, cancellationToken);
            // This waits on the tracking entry after the response arrives. A failure here also
            // reaches the catch and is logged as a failed request.
            await WaitForResponsePendingUntilSentAsync(tracking, cancellationToken);
            _logger.LogDebug(
                BrokerRelayText.ReceivedLiveBrokerRelayResult,
                request.Id,
                request.Action,
                response.Ok,
                caller);
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                BrokerRelayText.LiveBrokerRelayRequestFailed,
                request.Id,
                request.Action,
                request.LeaseId ?? "(none)",
                caller);
            // The original exception is rethrown to callers; logging is the only handling here.
            throw;
        }
        finally
        {
            // This runs on success, failure and cancellation, so the tracking entry never outlives
            // the call.
            UntrackLiveBrokerRequest(session, tracking);
        }
    }

    private (BrokerRelayLease Lease, long? Generation)? TryGetLeaseAndGeneration(
        BrokerRelayClientSession session,
        string? leaseId)
    {
        if (!TryGetSessionForLease(session, leaseId, out var lease))
            return null;

        // Generation is null when the lease's broker client does not expose transport health. The
        // whole tuple is null only when no lease is found.
        return (lease, (lease.BrokerClient as IRelayUpstreamTransportHealthSource)?.GetTransportHealth().Generation);
    }

    private void TryMarkUpstreamFailed(BrokerRelayClientSession session, string? leaseId)
    {
        try
        {
            // This acts only when the lease is found, its client reports transport health and the
            // lease is active; otherwise nothing happens.
            if (TryGetSessionForLease(session, leaseId, out var lease) &&
                lease.BrokerClient is IRelayUpstreamTransportHealthSource transport &&
                IsLeaseActive(lease))
                OnUpstreamTransportFailed(lease, transport, force: true);
        }
        catch (Exception ex)
        {
            // Exceptions are logged at debug level and swallowed, so this method never throws.
            _logger.LogDebug(ex, BrokerRelayText.RecomputingRelayStatusAfterDispose);
        }
    }

    private async Task<JsonNode?> AdjustLiveBrokerPortfolioPositionAsync(
        BrokerRelayClientSession session,
        LiveBrokerWsRequest message,
        CancellationToken cancellationToken) =>
        await BrokerRelayPortfolioAdministration.AdjustPositionAsync(
            ResolveRelayBrokerClient(session, message.LeaseId),
            message,
            _serializer,
            cancellationToken);

    private static void ValidateScheduleFromToTimestampSpan(
        LiveBrokerCashFlowHistoryRequest message)
    {
        if (message.FromTimestamp < 0L)
            throw new ArgumentOutOfRangeException(nameof(message.FromTimestamp));
        if (message.ToTimestamp < message.FromTimestamp)
            throw new ArgumentOutOfRangeException(nameof(message.ToTimestamp));
        // 604,800,000 ms is 7 × 24 × 3,600 × 1,000, one week. A span of exactly that length
        // passes, one millisecond more throws, and equal from and to values are allowed.
        if (message.ToTimestamp - message.FromTimestamp > 604_800_000L)
        {
            throw new ArgumentOutOfRangeException(nameof(message.ToTimestamp),
                "Cash flow history timestamp range cannot exceed 604800000 ms (7 days).");
        }
    }
}
