namespace WELVORO.Api.Models;

/// <summary>A standalone alert as its owner defines it; the stored alert adds its run-time state.</summary>
public record StandaloneAlertDefinition
{
    public string Id { get; init; } = "";
}
