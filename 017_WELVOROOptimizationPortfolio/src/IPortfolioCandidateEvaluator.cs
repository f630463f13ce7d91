/*
 * Declares the asynchronous contract for evaluating one portfolio candidate against a request,
 * with cancellation support.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Optimization.Portfolio;

public interface IPortfolioCandidateEvaluator
{
    Task<PortfolioEvaluationResult> EvaluateAsync(
        PortfolioOptimizationRequest request,
        PortfolioEvaluationInput input,
        CancellationToken cancellationToken);
}
