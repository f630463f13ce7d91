namespace WELVORO.Api.Models;

/// <summary>A sign-in completed by pasting the redirect URL that the browser landed on.</summary>
public sealed class CTraderSignInCompleteRequest
{
    public string? RedirectUrl { get; init; }
}
