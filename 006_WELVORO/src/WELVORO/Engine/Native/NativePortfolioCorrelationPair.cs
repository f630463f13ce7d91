/*
 * Immutable value pairing an integer offset with a count; equality compares both fields.
 */
namespace WELVORO.Engine.Native;

public readonly record struct NativePortfolioCorrelationPair(int Offset, int Count);
