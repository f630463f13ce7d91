/*
 * Handles manual actions on a live session and the helpers around them. ExecuteManualAction first
 * checks that the session's algorithm lists the requested action id. It then takes the owner's
 * engine gate, confirms the session is still running, and cancels the pending or partially filled
 * orders on the session's symbol. ParseActionParameters checks the symbol, timeframe and time
 * parameters and folds the time values into an ActionFilterRange, while TryConvertToLong turns
 * numeric parameter values into positive whole longs. DescribeExecutionError formats a cTrader
 * execution event as one line, writing n/a for each missing field.
 */
using WELVORO.Core.Models;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Algorithms;
using System.Globalization;
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private static string DescribeExecutionError(ProtoOAExecutionEvent execution)
    {
        // Trade data comes from the order when there is one, otherwise from the position; if both
        // are missing, comment and label both become n/a.
        var tradeData = execution.Order?.TradeData ?? execution.Position?.TradeData;
        var comment = tradeData?.Comment ?? "n/a";
        var label = tradeData?.Label ?? "n/a";
        var orderId = execution.Order?.OrderId.ToString() ?? "n/a";
        var positionId = execution.Position?.PositionId.ToString() ?? "n/a";
        // A whitespace-only error code counts as absent, so the message never shows a blank code.
        var errorCode = string.IsNullOrWhiteSpace(execution.ErrorCode) ? "n/a" : execution.ErrorCode;

        return $"cTrader {execution.ExecutionType} errorCode={errorCode} order={orderId} position={positionId} label={label} comment={comment}";
    }

  private static LiveSessionActionResponse ExecuteManualAction(
    LiveSessionEntry session,
    string actionKey,
    IReadOnlyDictionary<string, object?> parameters)
  {
    var owner = session.ExecutionOwner;
    var engineGate = owner.EngineGate;

    LiveSessionActionResponse Respond(bool isSuccess, string message) => new LiveSessionActionResponse
    {
      IsSuccess = isSuccess,
      Action = actionKey,
      Message = message
    };

    // Action ids are compared ordinally, so case must match exactly; this check runs before the
    // lock is taken.
    if (owner.Algorithm is not ILiveManualActionAlgorithm manualActionAlgorithm
        || !manualActionAlgorithm.ManualActions.Any(action => string.Equals(action.ActionId, actionKey, StringComparison.Ordinal)))
      return Respond(false, $"Manual action rejected because '{owner.Request.Algorithm}' does not expose live manual actions.");

    // The status checks and the cancellations all run under the same gate, so no other code
    // holding that gate runs between them.
    lock (engineGate)
    {
      if (owner.Status != LiveSessionStatus.Running || owner.Cts.IsCancellationRequested)
        return Respond(false, "Manual action rejected because the live session is no longer running.");

      var engine = owner.Engine;
      if (engine is null)
        return Respond(false, "Manual action rejected because the live session is no longer running.");

      var symbol = session.EngineSymbol;
      if (symbol is null)
        return Respond(false, "Manual action rejected because the live session is no longer running.");

      // Only whether the "time" parameter parses as a positive integer matters here. When it does,
      // an empty pending list is a failure; otherwise cancelling zero orders still succeeds.
      var hasFilter = parameters.TryGetValue("time", out var time) && TryConvertToLong(time, out var parsedTime) && parsedTime > 0L;

      var now = DateTime.UtcNow;
      // ToArray fixes the set of orders before any is cancelled, so the reported count matches the
      // orders the loop visits.
      var pendingOrders = engine.Orders.PendingOrders.Where(o => o.Status is OrderStatus.Pending or OrderStatus.PartiallyFilled && o.Symbol == symbol).ToArray();
      if (hasFilter && pendingOrders.Length == 0)
        return Respond(false, "Manual action found no pending orders to cancel.");

      foreach (var order in pendingOrders)
      {
        // The cancel time is never earlier than submission, e.g. an order stamped after the local
        // clock is cancelled at its own submitted time.
        var cancelTime = now < order.SubmittedTime ? order.SubmittedTime : now;
        engine.Orders.CancelOrder(order.Id, cancelTime);
      }

      return Respond(true, $"Manual action cancelled {pendingOrders.Length} pending orders for {DescribeSession(session)}.");
    }
  }

  private static string? ParseActionParameters(
    IReadOnlyDictionary<string, object?> parameters,
    out ActionFilterRange? range)
  {
    range = null;

    foreach (var key in new[] { "symbol", "timeframe" })
    {
      // Symbol and timeframe are optional, but a present value must be a non-blank raw string or
      // JSON string element; any other type becomes null and fails.
      if (!parameters.TryGetValue(key, out var value))
        continue;

      var text = value is JsonElement element && element.ValueKind == JsonValueKind.String
        ? element.GetString()
        : value as string;

      if (string.IsNullOrWhiteSpace(text))
        return $"Manual action parameter '{key}' must be a non-empty string.";
    }

    long? time = null;
    long? anchorTime = null;
    long? targetTime = null;

    // targetTime, untilTime and until all feed targetTime, and a later value must equal the first,
    // e.g. targetTime=500 with until=500 passes, while until=600 fails.
    foreach (var key in new[] { "time", "anchorTime", "targetTime", "untilTime", "until" })
    {
      if (!parameters.TryGetValue(key, out var value))
        continue;

      if (!TryConvertToLong(value, out var parsed) || parsed <= 0L)
        return $"Manual action parameter '{key}' must be a positive integer.";

      if (key == "time")
        time = parsed;
      else if (key == "anchorTime")
        anchorTime = parsed;
      else if (!targetTime.HasValue)
        targetTime = parsed;
      else if (targetTime != parsed)
        return "Manual action time parameters are inconsistent.";
    }

    // With no time value given, the result is an error if any key satisfies IsNamedText; otherwise
    // it is null and range stays null.
    if (!time.HasValue && !anchorTime.HasValue && !targetTime.HasValue)
      return parameters.Keys.Any(IsNamedText)
        ? "Manual action cancel-from-until requires either 'time' or 'anchorTime'/'anchorBarsBack'/'targetBarsBack'."
        : null;

    // When time or anchorTime is also given, a target time must equal one of them.
    if (targetTime.HasValue
        && (time.HasValue || anchorTime.HasValue)
        && targetTime != time
        && targetTime != anchorTime)
      return "Manual action time parameters are inconsistent.";

    range = new ActionFilterRange(anchorTime, time, targetTime);
    return null;
  }

  private static bool TryConvertToLong(object? value, out long parsed)
  {
    if (value is decimal decimalValue)
    {
      parsed = 0L;
      // Values below one, fractional values and values above long.MaxValue are rejected, e.g. 2.0m
      // gives 2, while 2.5m and 0m fail.
      if (decimalValue < decimal.One
          || decimalValue != decimal.Truncate(decimalValue)
          || decimalValue > long.MaxValue)
        return false;

      parsed = (long)decimalValue;
      return true;
    }

    if (value is double or float)
    {
      var doubleValue = Convert.ToDouble(value, CultureInfo.InvariantCulture);
      parsed = 0L;
      // The upper bound is exclusive because it is 2^63, which does not fit in a long. NaN fails
      // every comparison and infinity fails the bound, so both are rejected.
      var isWhole = doubleValue == Math.Truncate(doubleValue)
        && doubleValue >= 1d
        && doubleValue < 9.223372036854776E+18;
      if (isWhole)
        parsed = (long)doubleValue;

      return isWhole;
    }

    // Every other type is handed to TryConvertToInt64, and its result is returned unchanged.
    return TryConvertToInt64(value, out parsed);
  }
}
