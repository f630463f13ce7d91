/*
 * Validates and formats order protection prices (stop loss and take profit) and volumes before
 * they are sent to Alpaca, marking every rejection as not submitted. It also checks market hours
 * in the market time zone, classifies retryable HTTP statuses, and dispatches HTTP requests under
 * two locks, optionally only when the account state still matches an earlier snapshot taken by
 * GetStateSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    /// <summary>
    /// Each present value goes through the same positive, finite and tick-size checks as a volume;
    /// an absent value stays null.
    /// </summary>
    private ProtectionLevels AreOptionalTimestampsClose(double? stopLoss, double? takeProfit)
    {
        decimal? stopLossValue = stopLoss.HasValue ? ToDecimal(stopLoss.Value, Resources.Messages.El()) : null;
        decimal? takeProfitValue = takeProfit.HasValue ? ToDecimal(takeProfit.Value, Resources.Messages.EM()) : null;
        return new ProtectionLevels(stopLossValue, takeProfitValue);
    }

    private decimal ToDecimal(double value, string parameterName)
        => ToValidatedDecimal(value, parameterName);

    private decimal ToValidatedDecimal(double value, string parameterName)
    {
        // The upper bound is roughly decimal.MaxValue, so the cast below cannot overflow; NaN,
        // infinities, zero and negatives are rejected here.
        if (!double.IsFinite(value) || value <= 0d || value > 7.922816251426434e+28)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentOutOfRangeException(parameterName, Resources.Messages.Em()));

        decimal result = (decimal)value;
        ValidateVolume(result, parameterName);
        return result;
    }

    private void ValidateVolume(decimal volume, string parameterName)
    {
        if (volume <= decimal.Zero)
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentOutOfRangeException(parameterName, volume, Resources.Messages.EN()));

        // The allowed increment depends on mode and size, so with crypto off 1.005 fails (step
        // 0.01) while 0.5 passes (step 0.0001).
        decimal step = UseCrypto ? 0.000000001m : volume >= decimal.One ? 0.01m : 0.0001m;
        if (volume % step == decimal.Zero)
            return;

        // Digit count mirrors the step chosen above, giving 9, 2 or 4 decimal places in the error
        // message.
        int digits = UseCrypto ? 9 : volume >= decimal.One ? 2 : 4;
        throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(
            $"{Resources.Messages.aa()}{parameterName}{Resources.Messages.En()}{volume.ToString(Resources.Messages.T())}{Resources.Messages.EO()}{digits}{Resources.Messages.Eo()}",
            parameterName));
    }

    private static void ValidateProtectionLevels(ProtoOATradeSide side, ProtectionLevels levels)
    {
        if ((levels.StopLoss.HasValue && levels.StopLoss.Value <= decimal.Zero)
            || (levels.TakeProfit.HasValue && levels.TakeProfit.Value <= decimal.Zero))
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new InvalidOperationException(Resources.Messages.EP()));

        // Ordering can only be checked when both levels are set.
        if (!levels.StopLoss.HasValue || !levels.TakeProfit.HasValue)
            return;

        // For a buy, take profit must lie above stop loss (SL 95, TP 110 passes); for a sell it
        // must lie below (SL 110, TP 95 passes); equal values always fail.
        bool ordered = side == ProtoOATradeSide.Buy
            ? levels.TakeProfit.Value > levels.StopLoss.Value
            : levels.TakeProfit.Value < levels.StopLoss.Value;
        if (ordered)
            return;

        string message = side == ProtoOATradeSide.Buy ? Resources.Messages.EQ() : Resources.Messages.Ep();
        throw LiveBrokerExceptionData.MarkSubmissionNotSent(new InvalidOperationException(message));
    }

    /// <summary>
    /// Each level is written as its own nested object, and a level that is absent leaves its key
    /// untouched.
    /// </summary>
    private void WriteProtectionPayload(IDictionary<string, object> payload, ProtectionLevels levels)
    {
        if (levels.TakeProfit.HasValue)
        {
            payload[Resources.Messages.Eq()] = new Dictionary<string, object>
            {
                [Resources.Messages.bs()] = FormatValidatedPrice(levels.TakeProfit.Value)
            };
        }

        if (levels.StopLoss.HasValue)
        {
            payload[Resources.Messages.ER()] = new Dictionary<string, object>
            {
                [Resources.Messages.bT()] = FormatValidatedPrice(levels.StopLoss.Value)
            };
        }
    }

    private string FormatValidatedPrice(decimal price)
    {
        // Prices reuse the volume tick rules, so a price such as 101.005 is rejected before
        // formatting.
        ValidateVolume(price, Resources.Messages.o());
        // Invariant culture keeps the decimal separator a dot whatever the server locale.
        return price.ToString(CultureInfo.InvariantCulture);
    }

    private static bool IsWithinTradingHours(DateTime utcTime)
    {
        DateTime marketTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, marketTimeZone);
        int minuteOfDay = marketTime.Hour * 60 + marketTime.Minute;
        // The window runs from minute 570 (9:30) up to but not including minute 960 (16:00) in
        // market local time.
        return minuteOfDay >= 570 && minuteOfDay < 960;
    }

    private static TimeZoneInfo FindMarketTimeZone()
    {
        if (TimeZoneInfo.TryFindSystemTimeZoneById(Resources.Messages.Er(), out TimeZoneInfo timeZone))
            return timeZone;
        // The fallback lookup throws if this id is also unknown on the host.
        return TimeZoneInfo.FindSystemTimeZoneById(Resources.Messages.ES());
    }

    private (long, Task<ApiResponse>) BeginRequestWithGeneration(Func<HttpRequestMessage> requestFactory, string requestText, string operationName, CancellationToken cancellationToken, ProtectionMode? expectedState = default, Action onBeforeDispatch = null)
    {
        // The lock order stateLock then syncRoot matches GetStateSnapshot, keeping both methods
        // from deadlocking against each other.
        lock (stateLock)
        {
            lock (syncRoot)
            {
                long generation;
                try
                {
                    generation = ReadActiveAccountId();
                    // When a snapshot is given, any change in generation, position revision or
                    // order revision since it was taken aborts the request before it is sent.
                    if (expectedState.HasValue
                        && (generation != expectedState.Value.StreamGeneration
                            || positionRevision != expectedState.Value.PositionRevision
                            || orderRevision != expectedState.Value.OrderRevision))
                        throw new InvalidOperationException(Resources.Messages.Es() + operationName + Resources.Messages.Dd());
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Every failure except cancellation is tagged as not sent and rethrown with
                    // its original stack.
                    LiveBrokerExceptionData.MarkSubmissionNotSent<Exception>(ex);
                    throw;
                }

                // The callback and the start of the send run while both locks are still held, so
                // no state change can slip in between the check and the dispatch; the task itself
                // is returned unawaited.
                onBeforeDispatch?.Invoke();
                Task<ApiResponse> task = SendHttpRequestAsync(requestFactory, requestText, operationName, cancellationToken);
                return (generation, task);
            }
        }
    }

    private ProtectionMode GetStateSnapshot()
    {
        lock (stateLock)
        {
            lock (syncRoot)
            {
                return new ProtectionMode(streamGeneration, positionRevision, orderRevision);
            }
        }
    }

    private static bool IsTimeoutOrServerError(HttpStatusCode statusCode)
    {
        if (statusCode == HttpStatusCode.RequestTimeout)
            return true;
        // Any 5xx status counts, as does 408.
        return (int)statusCode >= 500;
    }
}
