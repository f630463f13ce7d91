/*
 * Attaches a numeric license status to a message as a CryptographicException, so handlers catching
 * that base type also receive it.
 */
using System.Security.Cryptography;

namespace LicenseDenialCodes;

internal sealed class LicenseStatusException : CryptographicException
{
    private readonly int status;

    public LicenseStatusException(string message, int status) : base(message)
    {
        this.status = status;
    }

    public int Status => status;
}
