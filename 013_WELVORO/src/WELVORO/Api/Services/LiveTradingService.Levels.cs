/*
 * Computes, formats and validates protective price levels and session flatten targets.
 * FormatLevels turns an old, shifted and placed level into text. ComputeLevel picks a level for
 * one position leg, either from a strategy value or from an expected distance off the entry price.
 * ResolveSession finds or builds a flatten target for a session and caches it in a registry.
 * ValidateLabel rejects labels that are too long or contain control characters.
 */
namespace WELVORO.Api.Services;

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Services.Screener;
using WELVORO.Engine.Native;
using WELVORO.Simulation;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    internal static string FormatLevels(string name, decimal? old, decimal? shifted, decimal? placed)
    {
        // If any of the three values is missing, no text is produced at all.
        if (!old.HasValue || !shifted.HasValue || !placed.HasValue)
            return string.Empty;

        var oldValue = old.Value;
        var shiftedValue = shifted.Value;
        var placedValue = placed.Value;

        // When the placed level matches the shifted one, the shifted suffix is left off; otherwise
        // it is added after the placed value.
        if (placedValue == shiftedValue)
            return $"{name}{Localization.Messages.BI()}{trb(oldValue)}{Localization.Messages.PM()}{trb(placedValue)}";

        return $"{name}{Localization.Messages.BI()}{trb(oldValue)}{Localization.Messages.PM()}{trb(placedValue)}{Localization.Messages.dZb()}{trb(shiftedValue)}{Localization.Messages.dZC()}";
    }

    private FlattenTargetGroup? ResolveSession(string kind, string sessionId, ref SessionRegistry registry)
    {
        if (!string.Equals(kind, Localization.Messages.dLA(), StringComparison.Ordinal))
            return null;

        if (string.IsNullOrWhiteSpace(sessionId) || !sessions.TryGetValue(sessionId, out var session))
            return null;

        // A target already built for this session id is reused, so each session gets one group per
        // registry; new targets are stored below.
        if (registry.ygt.TryGetValue(session.Id, out var target))
            return target;

        if (!bE(session) || !Bl(session))
            return null;

        var canFlatten = bH(session).Item1;
        target = new FlattenTargetGroup(
            session.Id,
            string.IsNullOrWhiteSpace(session.Request.Algorithm) ? session.Id : session.Request.Algorithm,
            canFlatten,
            session.IsRemote);
        registry.ygt[session.Id] = target;
        return target;
    }

    private static decimal? ComputeLevel(int leg, decimal? strategyLevel, decimal? expectedValue, out string? levelReason, ref PositionContext context)
    {
        levelReason = null;
        // The leg is tested as a bit flag, so with A = 2, leg 1 gives null and leg 2 goes on.
        if ((context.A & leg) == 0)
            return null;

        // An explicit strategy level takes precedence over the expected value.
        if (strategyLevel.HasValue)
            return strategyLevel.Value;

        if (!expectedValue.HasValue)
            return null;

        var distance = expectedValue.Value;
        if (context.ysx.Mode != EntryProtectionMode.Offset)
            return distance;

        // Offset mode needs hedging accounting; otherwise the reason is set and no level is
        // returned.
        if (bj(context.ysy) != PositionAccountingMode.Hedging)
        {
            levelReason = Localization.Messages.dZf();
            return null;
        }

        // With entry 100 and distance 5, when ysz matches whether the leg is 1, the level is 95;
        // otherwise it is 105.
        var isStopLeg = leg == 1;
        return context.ysz == isStopLeg
            ? context.yta.EntryPrice - distance
            : context.yta.EntryPrice + distance;
    }

    internal static void ValidateLabel(string value, string label)
    {
        // A null value passes; a value of up to 200 characters is accepted, and 201 throws.
        if (value == null)
            return;

        if (value.Length > 200)
            throw new InvalidDataException($"{Localization.Messages.NX()}{label}{Localization.Messages.dZH()}{200}{Localization.Messages.dZh()}");

        if (value.Any(char.IsControl))
            throw new InvalidDataException(Localization.Messages.NX() + label + Localization.Messages.dZI());
    }

    /// <summary>
    /// Both records compare by value across every listed field.
    /// </summary>
    private sealed record CacheKey(
        string Category,
        string Symbol,
        DateTime Timestamp,
        DateTime? ExpiresAt,
        bool IsActive,
        string Owner,
        string Source);

    private sealed record ContractKey(
        string AccountId,
        long Quantity,
        long Version,
        ProtoOASymbol PrimarySymbol,
        ProtoOASymbol HedgeSymbol,
        LiveBrokerQuantityContract QuantityContract,
        LiveBrokerPriceContract PriceContract);
}
