/*
 * Immutable outcome of credential resolution, recording which source supplied the user and the
 * password. EnsureComplete turns a missing user or password into an error.
 */
namespace WELVORO.Core.Configuration;

public sealed record CqgResolvedCredentials
{
    public required string Uri { get; init; }
    public string? User { get; init; }
    public string? Password { get; init; }
    public required string ClientAppId { get; init; }
    public string? PrivateLabel { get; init; }
    public CqgCredentialSource UserSource { get; init; }
    public CqgCredentialSource PasswordSource { get; init; }

    /// <summary>
    /// Whitespace-only users count as missing but any non-empty password counts, matching how the
    /// resolver trims users but not passwords.
    /// </summary>
    public bool HasUser => !string.IsNullOrWhiteSpace(User);
    public bool HasPassword => !string.IsNullOrEmpty(Password);

    /// <summary>
    /// Password and PrivateLabel are left out of the text.
    /// </summary>
    public override string ToString()
        => $"{nameof(CqgResolvedCredentials)}: " +
           $"{nameof(User)} = {User}, " +
           $"{nameof(Uri)} = {Uri}, " +
           $"{nameof(ClientAppId)} = {ClientAppId}, " +
           $"{nameof(UserSource)} = {UserSource}, " +
           $"{nameof(PasswordSource)} = {PasswordSource}";

    /// <summary>
    /// Returns the same instance so it can be chained after Resolve.
    /// </summary>
    public CqgResolvedCredentials EnsureComplete()
    {
        if (!HasUser || !HasPassword)
            throw new InvalidOperationException(
                "CQG UserId or password is missing. Run dotnet run --project adapters/marketdata/cqg/WELVORO.CQG.ConfigurationHost -- cqg-configure " +
                "--interactive, use run-mcp --prompt-cqg-login once, or configure it outside git with welvoro.local.json/Welvoro__CQG__UserId " +
                "and a protected same-user start-up snapshot.");

        return this;
    }
}
