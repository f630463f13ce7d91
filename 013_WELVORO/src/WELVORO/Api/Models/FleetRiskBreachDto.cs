namespace WELVORO.Api.Models;

/// <summary>One recorded breach of an account's fleet risk limits.</summary>
public sealed class FleetRiskBreachDto
{
    public string? AccountKey { get; init; }
}
