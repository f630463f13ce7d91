namespace Orders;

/// <summary>
/// The decision for a stale close order: a no-op, a refusal with its
/// reason, or the in-place patches, legs to cancel and resubmissions
/// to carry out, together with any warnings.
/// </summary>
internal sealed record AmendmentOutcome(
    bool IsNoOp,
    string RefusalReason,
    OrderDetails[] InPlacePatches,
    CancelGroup[] LegsToCancel,
    ExitPlan[] Resubmissions,
    string[] Warnings);
