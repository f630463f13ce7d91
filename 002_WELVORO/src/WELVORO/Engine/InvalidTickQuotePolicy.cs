namespace WELVORO.Engine;

/// <summary>
/// Selects what a live tick adapter does when a provider tick has a known but invalid or locked
/// bid/ask observation.
/// </summary>
/// <remarks>
/// The policy applies only to an explicitly marked <c>InvalidKnown</c> observation. It is
/// intentionally not a missing-quote policy and is not inferred from a tick ID or price comparison.
/// </remarks>
public enum InvalidTickQuotePolicy
{
    /// <summary>Rejects the tick before dispatch and leaves the retained BBO unchanged.</summary>
    Reject = 0,

    /// <summary>
    /// Narrows the retained side when the provider bid and ask imply a positive quote on the opposite
    /// side. A fully crossed quote on which the explicit invalidity was asserted remains unchanged
    /// until its own invalidity flag clears. That explicit signal outranks subsequent numeric
    /// inference. A bid above the retained ask or an ask below the retained bid likewise remains
    /// unchanged rather than moving the side toward an equal-valued but differently observed quote.
    /// </summary>
    Abstain = 1
}
