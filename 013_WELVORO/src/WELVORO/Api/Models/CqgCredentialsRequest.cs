namespace WELVORO.Api.Models;

/// <summary>The CQG login that the connect form saves: the server, the user and the password.</summary>
public sealed class CqgCredentialsRequest
{
    public string? Uri { get; init; }
    public string? User { get; init; }
    public string? Password { get; init; }
    public string? ClientAppId { get; init; }
    public string? PrivateLabel { get; init; }
}
