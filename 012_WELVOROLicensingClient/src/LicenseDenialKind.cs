namespace WELVORO.Licensing.Client;

/// <summary>
/// Reasons a license check can deny access.
/// </summary>
internal enum LicenseDenialKind
{
    /// <summary>
    /// The answer wasn't authoritative; unlike Suspended, this says nothing about the account
    /// itself.
    /// </summary>
    NotAuthoritative,
    SignInRequired,
    Suspended,
}
