/*
 * Defines the status values a portfolio optimization job can take and the string constants naming
 * why an optimization completed.
 */
namespace WELVORO.Optimization.Portfolio;

public enum PortfolioJobStatus
{
    Pending,
    Running,
    Cancelling,
    Cancelled,
    Completed,
    Failed,
    PersistenceFailed
}

public static class PortfolioOptimizationCompletionReasons
{
    public const string EvaluationLimitReached = "EvaluationLimitReached";
    public const string CandidateSpaceExhausted = "CandidateSpaceExhausted";
    public const string GenerationLimitReached = "GenerationLimitReached";
}
