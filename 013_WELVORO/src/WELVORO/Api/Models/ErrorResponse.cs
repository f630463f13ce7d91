namespace WELVORO.Api.Models;

/// <summary>Body of an API error answer.</summary>
public sealed class ErrorResponse
{
    public string? Error { get; set; }
}
