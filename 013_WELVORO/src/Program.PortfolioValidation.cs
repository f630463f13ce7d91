using WELVORO.Api.Models;
using WELVORO.Optimization.Portfolio;

public partial class Program
{
    /// <summary>The portfolio optimization start's request check (the engine's own): a 400 with its message, or null when the request is whole.</summary>
    private static IResult? ValidatePortfolioOptimizationRequest(PortfolioOptimizationRequest request)
    {
        try
        {
            PortfolioOptimizationEngine.ValidateRequest(request);
            return null;
        }
        catch (ArgumentException exception)
        {
            return Results.BadRequest(ToErrorResponse(exception));
        }
    }
}
