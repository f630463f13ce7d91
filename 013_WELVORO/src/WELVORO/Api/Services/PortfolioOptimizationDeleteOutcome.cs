namespace WELVORO.Api.Services;

/// <summary>What deleting a portfolio optimization did: deleted it, found nothing, or refused because it still runs.</summary>
public enum PortfolioOptimizationDeleteOutcome
{
    Deleted,
    NotFound,
    Running
}
