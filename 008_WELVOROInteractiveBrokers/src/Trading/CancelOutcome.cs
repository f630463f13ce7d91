/*
 * Immutable value records holding a cancel outcome and its replacement orders.
 */
namespace Trading;

internal readonly record struct ReplacementOrder(
    string Role,
    double Price,
    long Volume);

/// <summary>
/// Generated equality compares these arrays by reference, not by contents.
/// </summary>
internal readonly record struct CancelOutcome(
    long EntryOrderId,
    long RealBefore,
    long ClosedAmount,
    long RealAfter,
    long[] CancelOrderIds,
    ReplacementOrder[] Replacements,
    string[] UntouchedWarnings);
