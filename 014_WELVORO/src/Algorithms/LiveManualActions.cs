namespace WELVORO.Algorithms;

/// <summary>A manually triggered action an algorithm can advertise to the host.</summary>
/// <param name="ActionId">Stable machine-readable action identifier.</param>
/// <param name="Label">Operator-facing action label.</param>
/// <param name="Description">Optional operator-facing explanation of the action.</param>
public sealed record LiveManualActionDefinition(
    string ActionId,
    string Label,
    string? Description = null);

/// <summary>A host request to run one advertised manual action.</summary>
/// <param name="ActionId">Stable machine-readable action identifier.</param>
/// <param name="Parameters">Optional named operator-supplied parameters.</param>
public sealed record LiveManualActionRequest(
    string ActionId,
    IReadOnlyDictionary<string, object?> Parameters);

/// <summary>Optional extensions for read-only, operator-supervised manual actions.</summary>
public interface ILiveManualActionAlgorithm
{
    /// <summary>Manual actions currently offered by this algorithm.</summary>
    IReadOnlyList<LiveManualActionDefinition> ManualActions { get; }

    /// <summary>
    /// Validates and queues a manual action. Must not send orders directly; execution remains
    /// on the algorithm thread through the normal command path.
    /// </summary>
    bool TryQueueManualAction(LiveManualActionRequest request, out string? rejectionReason);
}

/// <summary>Optional processor for manual actions queued by the algorithm.</summary>
public interface ILiveManualActionProcessor : ILiveManualActionAlgorithm
{
    /// <summary>Processes the manual actions that have been queued.</summary>
    void ProcessQueuedManualActions();
}
