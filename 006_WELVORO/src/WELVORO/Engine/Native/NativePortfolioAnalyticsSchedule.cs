/*
 * Immutable value holding three tick timestamps: window start, evaluation start and evaluation
 * end.
 */
namespace WELVORO.Engine.Native;

public readonly record struct NativePortfolioAnalyticsSchedule(
    long WindowStartTicks,
    long EvaluationStartTicks,
    long EvaluationEndTicks);
