namespace WELVORO.Api.Models;

/// <summary>
/// Body of the Interactive Brokers gateway auth routes; a blank field takes the configured value.
/// </summary>
public sealed class InteractiveBrokersAuthRequest
{
    public string? BaseUrl { get; set; }

    public string? AccountCode { get; set; }

    public bool? IsDemo { get; set; }

    public bool? AllowInsecureTls { get; set; }

    public string? AccessToken { get; set; }

    public string? SessionCookie { get; set; }

    public string? CsrfToken { get; set; }
}
