using WELVORO.Licensing.Client;

namespace LicenseDenialCodes;

/// <summary>
/// Maps the denial codes that the license service answers with to a denial kind, and a kind to
/// the message the status shows. Codes match case-insensitively; an unknown or missing code says
/// nothing about the account and maps to NotAuthoritative.
/// </summary>
internal static class LicenseDenialMessages
{
    private static readonly HashSet<string> SuspendedCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "account_suspended", "license_suspended", "license_revoked", "seat_revoked"
    };

    private static readonly HashSet<string> SignInRequiredCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "sign_in_required", "session_expired", "refresh_credential_invalid", "refresh_credential_revoked", "installation_deactivated"
    };

    public static LicenseDenialKind ParseDenialKind(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return LicenseDenialKind.NotAuthoritative;
        if (SuspendedCodes.Contains(code))
            return LicenseDenialKind.Suspended;
        return SignInRequiredCodes.Contains(code) ? LicenseDenialKind.SignInRequired : LicenseDenialKind.NotAuthoritative;
    }

    /// <summary>
    /// The code, when there is one, is appended so support can tell two denials of one kind apart.
    /// </summary>
    public static string GetDenialMessage(LicenseDenialKind kind, string? code)
    {
        string message = kind switch
        {
            LicenseDenialKind.Suspended => "Access for this account is suspended. Contact support to restore it.",
            LicenseDenialKind.SignInRequired => "Sign in again on the Licensing page to restore access.",
            _ => "The license service could not confirm access. Try again later.",
        };
        return string.IsNullOrWhiteSpace(code) ? message : $"{message} ({code})";
    }
}
