namespace WELVORO.Api.Models;

/// <summary>The status of a live portfolio, as a worker reports it.</summary>
public sealed class LivePortfolioStatusResponse
{
}
