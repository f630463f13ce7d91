using WELVORO.Core.Models;

namespace WELVORO.Core.Events;

/// <summary>
/// Notification raised after applying a corporate-action mutation
/// to internal order and trade state.
/// </summary>
public sealed record CorporateActionMutationEvent(
    Symbol Symbol,
    string ActionType,
    string PolicyVersion,
    string ExecutionAccountId,
    IReadOnlyList<CorporateActionOrderMutation> OrderMutations,
    IReadOnlyList<CorporateActionTradeMutation> TradeMutations,
    DateTime EffectiveAtUtc
) : EngineEvent(EffectiveAtUtc)
{
}
