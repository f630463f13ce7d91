/*
 * Holds the effective Rithmic settings along with where the user and password came from.
 * EnsureComplete lets callers require both values before using them.
 */
namespace WELVORO.Core.Configuration;

/// <summary>
/// Effective Rithmic connection settings.
/// </summary>
public sealed record RithmicResolvedCredentials
{
    public required string Uri { get; init; }

    public required string SystemName { get; init; }

    public string? User { get; init; }

    public string? Password { get; init; }

    public required IReadOnlyDictionary<string, string> OrderExchangeMap { get; init; }

    public RithmicCredentialSource UserSource { get; init; }

    public RithmicCredentialSource PasswordSource { get; init; }

    /// <summary>
    /// A null, empty or whitespace-only user name counts as missing.
    /// </summary>
    public bool HasUser => !string.IsNullOrWhiteSpace(User);

    /// <summary>
    /// Unlike HasUser, only null or empty counts as missing, so a whitespace-only password passes.
    /// </summary>
    public bool HasPassword => !string.IsNullOrEmpty(Password);

    /// <summary>
    /// Password and OrderExchangeMap are left out, so formatting this record never includes the
    /// password.
    /// </summary>
    public override string ToString() =>
        $"RithmicResolvedCredentials {{ User = {User}, SystemName = {SystemName}, Uri = {Uri}, " +
        $"UserSource = {UserSource}, PasswordSource = {PasswordSource} }}";

    /// <summary>
    /// Throws InvalidOperationException when either check fails. Otherwise it returns the same
    /// instance, so the call can be chained.
    /// </summary>
    public RithmicResolvedCredentials EnsureComplete()
    {
        if (!HasUser || !HasPassword)
        {
            throw new InvalidOperationException(
                "Rithmic user and password are required. Run 'rithmic-credentials set' " +
                "from a terminal or pass RITHMIC_USER/RITHMIC_PASSWORD for this process.");
        }

        return this;
    }
}
