namespace WELVORO.Api.Services;

/// <summary>
/// The host, user and key file to reach a worker host over SSH, from the worker's settings or
/// the user's SSH config.
/// </summary>
internal sealed record SshConnectionInfo
{
    public required string Host { get; init; }
    public required string User { get; init; }
    public string? IdentityFile { get; init; }
}
