/*
 * Partial LiveTradingService code that prepares flatten requests: it picks a per-session status
 * text, groups matching sessions by account key, checks per-session strategy choices, and sorts
 * position and order ids into groups by owner. GroupTargetsBySession and GetRecoverableRunIds turn
 * request input into session lists and a choice map, and they throw LiveFleetRequestException with
 * status 400 on bad input. BuildFlattenGroups reads the owned positions and orders of each target
 * session. The methods read the shared fields sessions, accountFailures, resolvedSessions and
 * brokerNames and assign none of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Execution;
using WELVORO.Platform.Contracts;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Checks run in priority order. A running or stopping execution owner (the session itself when
    /// ExecutionOwner is null) wins over a recorded account failure, which wins over the cached
    /// resolved text, which wins over the broker name. Null means no text applies.
    /// </summary>
    private string ResolveSessionKey(LiveSessionEntry session)
    {
        var owner = session.ExecutionOwner ?? session;
        if (owner.IsRunning)
            return Messages.ErrorText.dVJ();
        if (owner.IsStopping)
            return Messages.ErrorText.dVj();

        // A failure entry keyed by session id yields its Reason placed between the dVK and dVk
        // texts.
        if (accountFailures.TryGetValue(session.Id, out var blocking))
            return Messages.ErrorText.dVK() +
                blocking.Reason +
                Messages.ErrorText.dVk();

        // Without a lookup key neither cache can be consulted, so the result is null.
        var key = GetStatusLookupKey(session);
        if (key == null)
            return null;

        // The cached value is used unless prefix filtering applies to this session and the value
        // starts with the dVL text under ordinal comparison; in that case control falls through to
        // the broker name.
        if (resolvedSessions.TryGetValue(key, out var resolved) &&
            (!IsStatusPrefixFiltered(session) ||
             !resolved.StartsWith(Messages.ErrorText.dVL(), StringComparison.Ordinal)))
        {
            return resolved;
        }

        if (!brokerNames.TryGetValue(key, out var brokerName))
            return null;

        // A broker name that fails the same prefix test gives null; there is no further fallback.
        return IsStatusPrefixFiltered(session) &&
            brokerName.StartsWith(Messages.ErrorText.dVL(), StringComparison.Ordinal)
            ? null
            : brokerName;
    }

    /// <summary>
    /// Returns the sessions passing predicate, keyed case-insensitively by the first item of their
    /// account key. Scope is trimmed and lower-cased before it is compared. The GS text applies no
    /// filter, BlY filters by normalized mode, CYS filters by an explicit account list, and any
    /// other scope throws.
    /// </summary>
    private Dictionary<string, List<LiveSessionEntry>> GroupTargetsBySession(
        string scope,
        string mode,
        IReadOnlyList<string> requestedAccounts,
        Func<LiveSessionEntry, bool> predicate)
    {
        var normalizedScope = scope?.Trim().ToLowerInvariant() ?? string.Empty;
        HashSet<string> accountFilter = null;
        string accountMode = null;
        if (normalizedScope != Messages.ErrorText.GS())
        {
            if (normalizedScope == Messages.ErrorText.BlY())
            {
                accountMode = NormalizeAccountMode(mode, true);
            }
            else if (normalizedScope == Messages.ErrorText.CYS())
            {
                // An account scope with no accounts is rejected rather than treated as matching
                // everything.
                if (requestedAccounts.Count == 0)
                    throw new LiveFleetRequestException(400, Messages.ErrorText.amk(), Messages.ErrorText.dVm());
                accountFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each requested account must normalize to a non-null key; the first that fails
                // throws, and the message quotes that raw input.
                foreach (var account in requestedAccounts)
                    accountFilter.Add(LiveAccountKey.Normalize(account) ??
                        throw new LiveFleetRequestException(400, Messages.ErrorText.amk(), Messages.ErrorText.dVN() + account + Messages.ErrorText.dVn()));
            }
            else
            {
                throw new LiveFleetRequestException(400, Messages.ErrorText.amk(), Messages.ErrorText.dVO() + scope + Messages.ErrorText.CL());
            }
        }

        var matched = new Dictionary<string, List<LiveSessionEntry>>(StringComparer.OrdinalIgnoreCase);
        // Requested accounts are seeded with empty lists so each appears in the result even when
        // no session matches it. Inputs that normalize to the same key share one entry.
        foreach (var account in accountFilter ?? new HashSet<string>())
            matched[account] = new List<LiveSessionEntry>();

        // Ordinal ordering by Id keeps each account's list in the same order from call to call.
        foreach (var session in sessions.Values.Where(predicate).OrderBy(session => session.Id, StringComparer.Ordinal))
        {
            var parsed = BuildAccountKey(session);
            // Sessions without an account key are skipped silently.
            if (!parsed.HasValue)
                continue;

            var accountKey = parsed.Value;
            if (accountMode != null)
            {
                // The second item of the account key picks the dD or dd text, which must equal the
                // normalized mode exactly.
                var sessionMode = accountKey.Item2 ? Messages.ErrorText.dD() : Messages.ErrorText.dd();
                if (!string.Equals(sessionMode, accountMode, StringComparison.Ordinal))
                    continue;
            }

            if (accountFilter is not null && !accountFilter.Contains(accountKey.Item1))
                continue;

            // Under the GS and BlY scopes nothing is seeded, so an account gets its list on its
            // first match.
            if (!matched.TryGetValue(accountKey.Item1, out var contexts))
            {
                contexts = new List<LiveSessionEntry>();
                matched[accountKey.Item1] = contexts;
            }

            contexts.Add(session);
        }

        return matched;
    }

    /// <summary>
    /// Checks each choice and returns copies keyed case-insensitively by trimmed session id. A null
    /// entry, a blank SessionId, a trimmed StrategyChoice outside the three accepted texts, or a
    /// repeated id each throw a 400 error, and the first bad entry stops the loop. Example: " a "
    /// and "A" both become key "a", so the second one throws.
    /// </summary>
    private static Dictionary<string, LiveFlattenStrategyChoice> GetRecoverableRunIds(
        IReadOnlyList<LiveFlattenStrategyChoice> strategyChoices)
    {
        var result = new Dictionary<string, LiveFlattenStrategyChoice>(StringComparer.OrdinalIgnoreCase);
        foreach (var choice in strategyChoices)
        {
            if (choice is null || string.IsNullOrWhiteSpace(choice.SessionId))
            {
                throw new LiveFleetRequestException(
                    400,
                    Messages.ErrorText.amk(),
                    Messages.ErrorText.dVo());
            }

            var strategyChoice = choice.StrategyChoice?.Trim() ?? string.Empty;
            var isKnownChoice = strategyChoice == Messages.ErrorText.dVP() ||
                                strategyChoice == Messages.ErrorText.dVp() ||
                                strategyChoice == Messages.ErrorText.dVQ();
            if (!isKnownChoice)
            {
                throw new LiveFleetRequestException(
                    400,
                    Messages.ErrorText.amk(),
                    Messages.ErrorText.dVq());
            }

            var sessionId = choice.SessionId.Trim();
            // The stored copy holds the trimmed id and choice, so later lookups never meet
            // surrounding whitespace.
            if (!result.TryAdd(sessionId, new LiveFlattenStrategyChoice
            {
                SessionId = sessionId,
                StrategyChoice = strategyChoice,
                CancelStrategyOrders = choice.CancelStrategyOrders,
            }))
            {
                throw new LiveFleetRequestException(
                    400,
                    Messages.ErrorText.amk(),
                    Messages.ErrorText.dVR() + sessionId + Messages.ErrorText.dVr());
            }
        }

        return result;
    }

    /// <summary>
    /// Each target pairs a broker-side id with the session whose owned items are searched, and an
    /// id not found there is dropped. Session-owned items are grouped by owner session id, other
    /// owners by owner kind, and a blank owner kind goes under UnclaimedFlattenGroup.Key. This way
    /// all positions and orders of one owner share a group.
    /// </summary>
    private Dictionary<string, FlattenTargetGroup> BuildFlattenGroups(
        IReadOnlyList<(long, LiveSessionEntry)> positionTargets,
        IReadOnlyList<(long, LiveSessionEntry)> orderTargets)
    {
        var groups = new Dictionary<string, FlattenTargetGroup>(StringComparer.OrdinalIgnoreCase);
        // One selector serves both loops: Item1 of its result holds positions and Item2 holds
        // orders.
        var selectItems = CreateOwnedItemsSelector();

        foreach (var (positionId, session) in positionTargets)
        {
            // Only the first position with a matching id is used.
            var position = selectItems(session).Item1.FirstOrDefault(p => p.PositionId == positionId);
            if (position == null)
                continue;

            var group = ResolveSession(position.OwnerKind, position.OwnerSessionId);
            if (group == null)
                continue;

            group.PositionIds.Add(positionId);
            // Blank symbols are not recorded in the group.
            if (!string.IsNullOrWhiteSpace(position.Symbol))
                group.Symbols.Add(position.Symbol);
        }

        foreach (var (orderId, session) in orderTargets)
        {
            var order = selectItems(session).Item2.FirstOrDefault(o => o.BrokerOrderId == orderId);
            if (order == null)
                continue;

            var group = ResolveSession(order.OwnerKind, order.OwnerSessionId);
            if (group == null)
                continue;

            group.OrderIds.Add(orderId);
            if (!string.IsNullOrWhiteSpace(order.Symbol))
                group.Symbols.Add(order.Symbol);
        }

        return groups;

        // Creates each group on first use and returns the existing group on later calls for the
        // same key.
        FlattenTargetGroup ResolveSession(string ownerKind, string ownerSessionId)
        {
            bool flag = string.IsNullOrWhiteSpace(ownerKind);
            FlattenTargetGroup value;
            if (flag)
            {
                if (!groups.TryGetValue(UnclaimedFlattenGroup.Key, out value))
                {
                    value = new FlattenTargetGroup
                    {
                        Account = UnclaimedFlattenGroup.Key,
                    };
                    groups[UnclaimedFlattenGroup.Key] = value;
                }
            }
            else
            {
                // Session ownership is a case-insensitive match with SessionOwnerKind.Name. Such
                // groups take their account from ResolveSessionAccount and set IncludeSharedOrders
                // to false.
                bool ownedBySession = string.Equals(ownerKind, SessionOwnerKind.Name, StringComparison.OrdinalIgnoreCase);
                if (ownedBySession)
                {
                    if (!groups.TryGetValue(ownerSessionId, out value))
                    {
                        value = new FlattenTargetGroup
                        {
                            Account = ResolveSessionAccount(ownerSessionId),
                            IncludeSharedOrders = false,
                            ExecutionOwnerKind = ownerKind,
                            ExecutionOwnerSessionId = ownerSessionId,
                        };
                        groups[ownerSessionId] = value;
                    }
                }
                else
                {
                    // Any other owner kind forms one group per kind, and the kind itself serves as
                    // the Account.
                    if (!groups.TryGetValue(ownerKind, out value))
                    {
                        value = new FlattenTargetGroup
                        {
                            Account = ownerKind,
                            ExecutionOwnerKind = ownerKind,
                        };
                        groups[ownerKind] = value;
                    }
                }
            }

            return value;
        }
    }
}
