/*
 * Handles the approval and rejection side of live trading sessions. When the broker refuses an
 * order, the order is taken off the session's pending list, a notification title and message are
 * built, an optional rejection hook runs in the background, and an envelope is queued for the
 * notification publisher. Approval envelopes are written to disk atomically under a per-path lock.
 * Start requests are checked against a stored approval checkpoint, and a request carrying a legacy
 * approval is converted into one that carries a freshly created approval token.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Backtesting;
using Microsoft.Extensions.Logging;
using Validation;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
    : IAccountFiguresTargetSource,
      IDisposable,
      INotificationActionExecutor
{
    /// <summary>
    /// Clamps the price to the range first, then rounds to the nearest step above minPrice. For
    /// example, price 10.37 with minPrice 10, step 0.25 and no max gives lower 10.25 and upper
    /// 10.50; the distances are 0.12 and 0.13, so 10.25 is returned.
    /// </summary>
    private static decimal SnapToStep(decimal price, decimal minPrice, decimal minPriceChange, decimal maxPrice)
    {
        if (price <= minPrice)
            return minPrice;

        if (maxPrice > 0m && price >= maxPrice)
            return maxPrice;

        // A zero or negative step would divide by zero, so the clamped price is returned as it is.
        if (minPriceChange <= 0m)
            return price;

        decimal lower = minPrice + decimal.Truncate((price - minPrice) / minPriceChange) * minPriceChange;
        decimal upper = maxPrice > 0m
            ? Math.Min(lower + minPriceChange, maxPrice)
            : lower + minPriceChange;

        // Because the comparison is strict, a price exactly halfway between two steps rounds down
        // to lower.
        return upper - price < price - lower ? upper : lower;
    }

    private void PublishOrderEvent(LiveSessionEntry session, Order order, string reason, string details, ApprovalRecord? result = null)
    {
        // Only an order still pending is reported, so a second rejection event for the same order
        // returns here and publishes nothing.
        if (!session.PendingOrders.TryRemove(order.Id, out var pending))
            return;

        LiveSessionEntry owner = session.ExecutionOwner ?? session;
        // The quantity is left out when refusal details are attached or the reason counts as a
        // cancellation.
        var (title, message) = BuildOrderNotification(
            pending.ActionWord,
            order,
            owner.Request.DataResolution,
            reason,
            details,
            result == null && !IsCancellationReason(reason));

        string callbackMessage = message;
        if (result != null)
        {
            // The hook and the notification get differently formatted refusal details, and only
            // the hook's version is given the title.
            callbackMessage = message + " " + FormatRefusalDetails(result, false, title);
            message = message + " " + FormatRefusalDetails(result, true, null);
        }

        Logger.LogWarning(
            "Broker rejected an order for live session {SessionId}, order {OrderId}. Reason: {Reason}",
            session.Id,
            order.Id,
            reason);

        var onRejected = pending.OrderRejected;
        if (onRejected != null)
        {
            // The hook runs fire-and-forget so a slow or failing callback cannot block rejection
            // handling; its exceptions are logged, not rethrown.
            _ = Task.Run(async () =>
            {
                try
                {
                    await onRejected(callbackMessage);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(
                        ex,
                        "Failed to run rejected-order hook for live session {SessionId}.",
                        session.Id);
                }
            });
        }

        // Without a publisher, only the log entry and the hook take effect.
        if (NotificationPublisher == null)
            return;

        Dictionary<string, string> context = BuildOrderNotificationContext(owner, order, reason);
        if (result != null)
            AddRefusalDetails(context, result);

        var envelope = new NotificationEnvelope
        {
            SourceKind = NotificationEnvelope.KnownSourceKinds.Strategy,
            SourceId = string.IsNullOrWhiteSpace(owner.Request.Algorithm) ? owner.Id : owner.Request.Algorithm,
            Title = title,
            Message = message,
            Symbol = order.Symbol.ToProviderSymbol().ToString(),
            Timeframe = owner.Request.DataResolution,
            SourceSessionId = owner.Id,
            Context = context
        };

        // A full or refused queue does not throw; the loss is only logged.
        if (!NotificationPublisher.TryEnqueue(envelope))
        {
            Logger.LogWarning(
                "Failed to enqueue the order rejection notification for live session {SessionId}.",
                owner.Id);
        }
    }

    internal static (string Title, string Message) BuildOrderNotification(
        string actionWord,
        Order order,
        string dataResolution,
        string reason,
        string? details,
        bool includeQuantity = true)
    {
        string direction = order.Direction == OrderDirection.Buy ? "Buy" : "Sell";
        // Trims and title-cases actionWord, so " CLOSE " becomes "Close"; a blank word falls back
        // to Buy or Sell.
        string action = string.IsNullOrWhiteSpace(actionWord)
            ? direction
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(actionWord.Trim().ToLowerInvariant());
        string ticker = order.Symbol.Ticker;
        // Blank parts are dropped, so a missing resolution leaves just "Action: TICKER".
        string title = string.Join(
            " ",
            new[] { action + ":", ticker, dataResolution }.Where(static part => !string.IsNullOrWhiteSpace(part)));

        string orderType;
        switch (order.Type)
        {
            case OrderType.Market:
                orderType = "market";
                break;
            case OrderType.Limit:
                orderType = order.LimitPrice is decimal limitPrice ? $"limit {limitPrice:0.########}" : "limit";
                break;
            case OrderType.Stop:
                orderType = order.StopPrice is decimal stopPrice ? $"stop {stopPrice:0.########}" : "stop";
                break;
            default:
                orderType = order.Type.ToString().ToLowerInvariant();
                break;
        }

        // The format "0.########" keeps up to eight decimals and drops trailing zeros, so 1.50
        // prints as 1.5.
        string summary = includeQuantity
            ? $"{direction} {order.Quantity.ToString("0.########", CultureInfo.InvariantCulture)} lots {ticker} {orderType}"
            : $"{direction} {ticker} {orderType}";

        // With no details the message reads "Order rejected: Buy 1.5 lots X market. Reason: ...";
        // with details, the details and a colon replace "Order rejected".
        string lead = string.IsNullOrWhiteSpace(details) ? "Order rejected" : details + ":";
        string text = string.IsNullOrWhiteSpace(details)
            ? $"{lead}: {summary}. Reason: {FormatRejectionReason(reason)}."
            : $"{lead} {summary}. Reason: {FormatRejectionReason(reason)}.";

        string rejection = DescribeRejection(reason);
        return (title, rejection.Length == 0 ? text : text + " " + rejection);
    }

    /// <summary>
    /// Pulls the message and attempts fields out of the reason text. A message of "no margin" with
    /// attempts "3" yields "Broker: no margin; 3 attempts made."; an attempts value that is not an
    /// integer is skipped.
    /// </summary>
    private static string DescribeRejection(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return string.Empty;

        var parts = new List<string>();
        string? message = ReadReasonField("message", reason);
        if (message != null)
            parts.Add("Broker: " + message);

        string? attempts = ReadReasonField("attempts", reason);
        if (attempts != null
            && int.TryParse(attempts, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
        {
            parts.Add(count != 1 ? $"{count} attempts made" : "1 attempt made");
        }

        if (parts.Count == 0)
            return string.Empty;

        return string.Join("; ", parts) + ".";
    }

    private void SaveSessionFile(CacheKey envelope)
    {
        string path = GetApprovalEnvelopePath(envelope.Token);

        // One lock object per file path serializes writers to the same envelope within this
        // process.
        lock (ActiveAccountCache.GetOrAdd(path, static _ => new object()))
        {
            // A unique temporary name together with CreateNew means two writers never share a temp
            // file.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream temporaryFile = FileStreams.Open(temporaryPath, FileMode.CreateNew, FileOptions.None, 4096))
            {
                JsonSerializer.Serialize(temporaryFile, envelope);
                // Flushing to disk before the move means the file that replaces the envelope is
                // already fully written.
                temporaryFile.Flush(true);
            }

            // The overwriting move swaps the whole file in one step, so a reader sees either the
            // old envelope or the new one, never a partial write.
            File.Move(temporaryPath, path, true);
        }
    }

    private void ValidateApprovalCheckpoint(LiveSessionStartRequest session, LiveReleaseSessionCheckpoint checkpoint)
    {
        if (session.ExpectedUnconfirmedUserId != null && session.ApprovalToken != null)
        {
            CacheKey? record = ReadApprovalEnvelope(session.ApprovalToken);
            // The envelope must be activated, not revoked, issued to the expected user, and
            // fingerprinted from the same request and primary venue connection as the checkpoint;
            // any mismatch falls through to the throw.
            if (record != null
                && record.ActivatedAtUtc.HasValue
                && !record.Revoked
                && record.UnconfirmedUserId == session.ExpectedUnconfirmedUserId
                && ComputeSessionFingerprint(session, ResolveVenueConnections(session).Item1) == checkpoint.StrategyKey)
            {
                ValidateSessionStart(session, ResolveApprovalScope(session));
                EnsureReleaseAllowed(session);
                return;
            }
        }

        throw new InvalidOperationException("Unable to locate the release approval envelope.");
    }

    private LiveSessionStartRequest NormalizeStartRequest(LiveSessionStartRequest session)
    {
        ApprovalLegacy? legacy = session.TrustedLegacyApproval;
        // The request is left untouched unless it has a legacy approval, no approval token, is not
        // manual and names no RunOn target.
        if (legacy == null
            || session.ApprovalToken != null
            || LiveSessionKinds.IsManual(session.SessionKind)
            || !string.IsNullOrWhiteSpace(session.RunOn))
        {
            return session;
        }

        LiveSessionStartRequest? original = JsonSerializer.Deserialize<LiveSessionStartRequest>(
            legacy.OriginalRequestJson,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // A legacy approval covers only the original single-venue setup, so any added accounts,
        // feeds, routes or enabled instruments are refused.
        if (session.ExecutionAccounts.Count > 0
            || session.DataFeeds.Count > 0
            || session.CurrencyConversionRoutes.Count > 0
            || (session.Instruments?.Any(static instrument => instrument.Enabled) ?? false))
        {
            throw new InvalidOperationException("A legacy approval cannot be combined with execution accounts, data feeds, conversion routes or additional instruments.");
        }

        var originalVenues = ResolveVenueConnections(original);
        var requestVenues = ResolveVenueConnections(session);
        // All three venue connection groups must match the original request after normalization.
        if (NormalizeVenueOptions(originalVenues.Item1) != NormalizeVenueOptions(requestVenues.Item1)
            || NormalizeVenueOptions(originalVenues.Item2) != NormalizeVenueOptions(requestVenues.Item2)
            || NormalizeVenueOptions(originalVenues.Item3) != NormalizeVenueOptions(requestVenues.Item3))
        {
            throw new InvalidOperationException("The legacy approval was granted for different venue connections.");
        }

        string approvalKey = "legacy-" + legacy.StrategyRunId;
        // A revoked legacy approval blocks the start; a missing envelope does not.
        if (ReadApprovalEnvelope(approvalKey)?.Revoked ?? false)
        {
            throw new InvalidOperationException("The legacy approval for this strategy run has been revoked.");
        }

        CacheKey envelope = CreateApprovalEnvelope(session, legacy.StrategyRunId, null);
        // Returns a copy carrying the new envelope token and the "legacy-approval" tag, with every
        // other override argument passed as null.
        return WithOverrides(
            session,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            envelope.Token,
            new ListWrappers.SingleItemList<string>("legacy-approval"),
            null);
    }
}
