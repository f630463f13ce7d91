/*
 * Carries a manual forward order from the UI; System.Text.Json throws when the incoming JSON has
 * any property that matches no record member.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UiManualForwardOrderRequest(
    string SessionId,
    string StrategyId,
    string Direction,
    string? Action,
    decimal? Quantity,
    long? PositionId,
    long? OrderId,
    decimal? StopLoss,
    decimal? TakeProfit,
    string ClientOrderId);
