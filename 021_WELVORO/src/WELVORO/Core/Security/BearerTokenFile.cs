using System.Security.Cryptography;

namespace WELVORO.Core.Security;

/// <summary>Reads and validates a base64url-encoded bearer secret stored in a file.</summary>
public static class BearerTokenFile
{
    /// <summary>Minimum length of the decoded secret, in bytes.</summary>
    public const int MinimumDecodedBytes = 32;
    /// <summary>Largest accepted secret file size, in bytes (base64url-encoded 32-byte secret is 43 bytes).</summary>
    private const int MaximumTokenBytes = 4096;

    /// <summary>
    /// Reads an owner-only base64url secret file and returns it with a single trailing
    /// <c>CRLF</c> or <c>LF</c> line terminator removed. The token's decoded length is validated before returning.
    /// </summary>
    /// <param name="rawPath">Path to the token file.</param>
    /// <param name="settingName">Name used in error messages (for example, <c>"--token-file"</c>).</param>
    /// <returns>The token string without its line terminator.</returns>
    /// <exception cref="InvalidOperationException">The token is not valid base64url or decodes to too few bytes.</exception>
    public static string Read(string? rawPath, string settingName)
    {
        // Files over 4096 bytes are refused. A valid 32-byte secret encodes to only 43 characters.
        string token = OwnerOnlySecretFile.ReadUtf8(rawPath, settingName, MaximumTokenBytes);

        // Remove exactly one trailing line terminator (CRLF or LF) and no other whitespace.
        if (token.EndsWith("\r\n", StringComparison.Ordinal))
        { token = token[..^2]; }
        else if (token.EndsWith('\n'))
        { token = token[..^1]; }

        // A second newline or any other trailing whitespace is kept and then fails the alphabet
        // check in Validate.
        Validate(token, settingName);

        return token;
    }

    /// <summary>
    /// Validates that <paramref name="token"/> decodes to at least <see cref="MinimumDecodedBytes"/> bytes.
    /// </summary>
    /// <exception cref="InvalidOperationException"><paramref name="token"/> is empty, is not valid base64url, or decodes to fewer than <see cref="MinimumDecodedBytes"/> bytes.</exception>
    public static void Validate(string token, string settingName)
    {
        ArgumentNullException.ThrowIfNull(token);

        // Reject bytes outside the base64url alphabet before decoding.
        if (token.Length == 0 || token.Any(static b => !((b is >= 'A' and <= 'Z') || (b is >= 'a' and <= 'z') || (b is >= '0' and <= '9') || b == '-' || b == '_')))
        { throw new InvalidOperationException($"{settingName} token is not valid base64url. Generate one with `openssl rand -base64 32 | tr '+/' '-_' | tr -d '='`."); }

        string padded = token.Replace('-', '+').Replace('_', '/');
        // Restores padding for the standard decoder. A length of 43 gets (4 - 3) % 4 = 1 '=',
        // while a length of 44 gets none.
        padded += new string('=', (4 - padded.Length % 4) % 4);

        byte[] decoded;
        // A length of 1 mod 4 cannot be fixed by padding and lands here.
        try { decoded = Convert.FromBase64String(padded); }
        catch (FormatException ex) { throw new InvalidOperationException($"{settingName} token is not valid base64url. Generate one with `openssl rand -base64 32 | tr '+/' '-_' | tr -d '='`.", ex); }

        try
        {
            // 43 characters decode to 32 bytes and pass. 42 characters decode to 31 bytes and
            // fail.
            if (decoded.Length < MinimumDecodedBytes)
            { throw new InvalidOperationException($"{settingName} token too short (need ≥ {MinimumDecodedBytes} bytes)."); }
        }
        finally
        {
            // The decoded bytes are wiped whether or not the length check throws. The token string
            // itself is not cleared.
            CryptographicOperations.ZeroMemory(decoded);
        }
    }
}
