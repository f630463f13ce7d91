/*
 * Stores a random 32-byte AES key as a generic password in the user's default macOS keychain and
 * uses it to encrypt and decrypt lease cache records with AES-GCM. Protect and Unprotect each
 * fetch the key through GetKey, which, under one lock, switches off Keychain user interaction,
 * checks that a default keychain exists and is unlocked, reads or creates the item, and always
 * restores the previous interaction setting. PrepareForSignIn runs the same lookup ahead of time,
 * retrying with prompts allowed only when the first attempt was refused for interaction and the
 * session check passes. Keychain status codes become LicenseStatusException messages, and a
 * separate class holds the fields of a license proof.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using LicenseDenialCodes;

namespace WELVORO.Licensing.Client;

/// <summary>Keeps the encrypted lease cache key in the macOS login keychain without putting a shell process in the licensing path.</summary>
[SupportedOSPlatform("macos")]
internal static class MacKeychainCredentialProtection
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Security.framework status values compared against native results; only the codes listed here
    /// get specific messages in KeychainError, and every other non-zero status gets the generic
    /// one.
    /// </summary>
    private const int ItemNotFound = -25300;
    private const int DuplicateItem = -25299;
    private const int InteractionNotAllowed = -25308;
    private const int NoDefaultKeychain = -25307;
    private const int UserCanceled = -128;
    private const int NotAvailable = -25291;
    private const int AuthenticationFailed = -25293;
    private const int NoSuchKeychain = -25294;
    private const int InvalidKeychain = -25295;
    /// <summary>
    /// SecKeychainSetUserInteractionAllowed takes no keychain or thread argument, so the flag is
    /// shared state; this lock stops two GetKey calls in this process from interleaving and
    /// restoring each other's saved value.
    /// </summary>
    private static readonly object KeychainGate = new();
    /// <summary>
    /// Prefix written by Protect; the full layout is this header, a 12-byte nonce, a 16-byte tag,
    /// then the encrypted bytes.
    /// </summary>
    private static readonly byte[] Header = "AMMKC1"u8.ToArray();
    /// <summary>
    /// Service and Account go to the native calls as raw UTF-8 bytes with explicit lengths, so
    /// lookups match these exact byte sequences.
    /// </summary>
    private static readonly byte[] Service = "com.example.welvoro.licensing"u8.ToArray();
    private static readonly byte[] Account = Encoding.UTF8.GetBytes(AccountName());
    /// <summary>
    /// The native functions below return a status where 0 means success; callers pass it to
    /// ThrowIfKeychainError or test it directly.
    /// </summary>
    [DllImport(Security, EntryPoint = "SecKeychainGetUserInteractionAllowed")]
    private static extern int SecKeychainGetUserInteractionAllowed(out byte state);
    [DllImport(Security, EntryPoint = "SecKeychainSetUserInteractionAllowed")]
    private static extern int SecKeychainSetUserInteractionAllowed(byte state);
    [DllImport(Security, EntryPoint = "SecKeychainCopyDefault")]
    private static extern int SecKeychainCopyDefault(out nint keychain);
    [DllImport(Security, EntryPoint = "SecKeychainGetStatus")]
    private static extern int SecKeychainGetStatus(nint keychain, out uint keychainStatus);
    [DllImport(Security, EntryPoint = "SessionGetInfo")]
    private static extern int SessionGetInfo(uint session, out uint sessionId, out uint attributes);
    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint value);
    /// <summary>
    /// passwordData is allocated by Security.framework and has to be released with
    /// SecKeychainItemFreeContent, which FindOrCreateKey does in a finally block.
    /// </summary>
    [DllImport(Security, EntryPoint = "SecKeychainFindGenericPassword")]
    private static extern int SecKeychainFindGenericPassword(
        nint keychainOrArray,
        uint serviceNameLength,
        byte[] serviceName,
        uint accountNameLength,
        byte[] accountName,
        out uint passwordLength,
        out nint passwordData,
        nint itemRef);
    [DllImport(Security, EntryPoint = "SecKeychainAddGenericPassword")]
    private static extern int SecKeychainAddGenericPassword(
        nint keychain,
        uint serviceNameLength,
        byte[] serviceName,
        uint accountNameLength,
        byte[] accountName,
        uint passwordLength,
        byte[] passwordData,
        nint itemRef);
    [DllImport(Security, EntryPoint = "SecKeychainItemFreeContent")]
    private static extern int SecKeychainItemFreeContent(nint attributes, nint data);

    /// <summary>Uses one account for the signed-in Unix user; macOS access is then scoped to our keychain item.</summary>
    private static string AccountName() => "device-cache-key-v1";

    /// <summary>Detects a ciphertext written by this protector.</summary>
    public static bool IsProtected(byte[] bytes) => bytes.AsSpan().StartsWith(Header);

    /// <summary>Must be called from the interactive sign-in path before worker tasks inherit the desktop security context.</summary>
    public static void PrepareForSignIn()
    {
        byte[] key;
        try
        {
            // The first attempt runs with interaction off, so a keychain that would need a prompt
            // fails with InteractionNotAllowed instead of blocking.
            key = GetKey(createIfMissing: true);
        }
        catch (LicenseStatusException ex) when (ex.Status == InteractionNotAllowed
            && SessionGetInfo(uint.MaxValue, out _, out var attributes) == 0
            && (attributes & 16) != 0)
        {
            // A modal prompt is valid in an actual GUI session.
            key = GetKey(createIfMissing: true, allowInteraction: true);
        }
        // Only the side effect matters here, namely that the key now exists and can be read, so
        // the copy is wiped straight away.
        CryptographicOperations.ZeroMemory(key);
    }

    /// <summary>Encrypts a UTF-8 lease record; the key itself remains in Keychain Access.</summary>
    public static byte[] Protect(byte[] plaintext, string context)
    {
        var key = GetKey(createIfMissing: true);
        try
        {
            // Size is header plus 28 bytes of nonce and tag plus the plaintext; for example a
            // 100-byte record gives 6 + 12 + 16 + 100 = 134 bytes, with ciphertext from offset 34.
            var output = new byte[Header.Length + 12 + 16 + plaintext.Length];
            Header.CopyTo(output, 0);
            var nonce = output.AsSpan(Header.Length, 12);
            // A fresh random nonce per call matters because the same key encrypts every record,
            // and a repeated nonce under one AES-GCM key breaks its guarantees.
            RandomNumberGenerator.Fill(nonce);
            using var cipher = new AesGcm(key, 16);
            // The context bytes are associated data and are not stored in the output, so Unprotect
            // must be given the same string or the tag check fails.
            cipher.Encrypt(nonce, plaintext, output.AsSpan(Header.Length + 28), output.AsSpan(Header.Length + 12, 16), Encoding.UTF8.GetBytes(context));
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Decrypts a cache file; incorrect plaintext is never returned when authentication fails.</summary>
    public static byte[] Unprotect(byte[] ciphertext, string context)
    {
        // The minimum is 34 bytes (6 + 12 + 16); an input of exactly 34 bytes decrypts to an empty
        // array.
        if (!IsProtected(ciphertext) || ciphertext.Length < Header.Length + 28)
            throw new CryptographicException("The licence credential cache is invalid. Sign in again.");
        // No key is created on read: a missing item raises the missing-key message instead of
        // generating a new key that could never open this record.
        var key = GetKey(createIfMissing: false);
        try
        {
            var plaintext = new byte[ciphertext.Length - Header.Length - 28];
            using var cipher = new AesGcm(key, 16);
            // Decrypt throws a CryptographicException when the tag does not match (wrong key,
            // altered bytes or different context), so the plaintext buffer is never returned in
            // that case.
            cipher.Decrypt(ciphertext.AsSpan(Header.Length, 12), ciphertext.AsSpan(Header.Length + 28),
                ciphertext.AsSpan(Header.Length + 12, 16), plaintext, Encoding.UTF8.GetBytes(context));
            return plaintext;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Interactive sign-in may show Keychain's own prompt; silent refresh never invents authority while locked.</summary>
    private static byte[] GetKey(bool createIfMissing, bool allowInteraction = false)
    {
        lock (KeychainGate)
        {
            // The prior setting is saved so the outer finally can put it back whatever happens
            // below.
            ThrowIfKeychainError(SecKeychainGetUserInteractionAllowed(out var wasAllowed));
            ThrowIfKeychainError(SecKeychainSetUserInteractionAllowed(0));
            try
            {
                ThrowIfKeychainError(SecKeychainCopyDefault(out var keychain));
                if (keychain == nint.Zero) throw KeychainError(NoDefaultKeychain);
                try
                {
                    ThrowIfKeychainError(SecKeychainGetStatus(keychain, out var keychainStatus));
                    // A clear low status bit is treated as a locked keychain and fails with code 0
                    // before any item is read.
                    if ((keychainStatus & 1) == 0)
                        throw new LicenseStatusException("Unlock your login keychain in Keychain Access, then try again.", 0);
                    if (allowInteraction)
                        ThrowIfKeychainError(SecKeychainSetUserInteractionAllowed(wasAllowed));
                    return FindOrCreateKey(keychain, createIfMissing);
                }
                finally { CFRelease(keychain); }
            }
            finally { SecKeychainSetUserInteractionAllowed(wasAllowed); }
        }
    }

    /// <summary>Reads by exact service/account and stores only under the caller's login keychain.</summary>
    private static byte[] FindOrCreateKey(nint keychain, bool createIfMissing)
    {
        // A zero keychain argument searches the default search list, while a new item is added to
        // the keychain passed in.
        var status = SecKeychainFindGenericPassword(nint.Zero, (uint)Service.Length, Service,
            (uint)Account.Length, Account, out var length, out var data, nint.Zero);
        if (status == 0)
        {
            try
            {
                // Only a 32-byte value is accepted as the AES-256 key; the native buffer is still
                // freed when this throws.
                if (length != 32) throw new CryptographicException("The licence Keychain key is invalid.");
                var key = new byte[32];
                Marshal.Copy(data, key, 0, key.Length);
                return key;
            }
            finally { SecKeychainItemFreeContent(nint.Zero, data); }
        }
        // ItemNotFound without createIfMissing falls through to the final throw and produces the
        // missing-key message.
        if (status == ItemNotFound && createIfMissing)
        {
            var key = RandomNumberGenerator.GetBytes(32);
            status = SecKeychainSetUserInteractionAllowed(0);
            if (status == 0)
                status = SecKeychainAddGenericPassword(keychain, (uint)Service.Length, Service,
                    (uint)Account.Length, Account, (uint)key.Length, key, nint.Zero);
            if (status == 0) return key;
            CryptographicOperations.ZeroMemory(key);
            // DuplicateItem means another writer stored the item between the find and the add;
            // re-reading without creation keeps the recursion to one level and makes the stored
            // key win over the freshly generated one.
            if (status == DuplicateItem) return FindOrCreateKey(keychain, false);
            throw KeychainError(status);
        }
        throw KeychainError(status);
    }

    private static void ThrowIfKeychainError(int status)
    {
        if (status != 0) throw KeychainError(status);
    }

    /// <summary>Translates Keychain failures without exposing secret material; Security.framework's errSecInteractionNotAllowed is -25308.</summary>
    private static LicenseStatusException KeychainError(int status)
    {
        var message = status == ItemNotFound
            ? "The licence key is missing from Keychain. Choose Sign in / renew access to activate this device again."
            : status is InvalidKeychain or NoSuchKeychain or NotAvailable or NoDefaultKeychain
            ? "SynoVik could not open a login keychain. Open the app from your signed-in macOS desktop, check your login keychain in Keychain Access, then try again."
            : status is AuthenticationFailed or InteractionNotAllowed or UserCanceled
            ? "SynoVik could not access its licence key in Keychain. Unlock your login keychain, then choose Sign in / renew access and approve SynoVik if macOS asks."
            : "SynoVik could not access its licence key in Keychain. Check your login keychain in Keychain Access, then try again.";
        // The raw status becomes the exception's code, which PrepareForSignIn's filter compares
        // against InteractionNotAllowed.
        return new LicenseStatusException(message, status);
    }
}

/// <summary>Canonical native proof payload carried by the signed DTO wrapper.</summary>
public sealed class NativeLicenseProofPayload
{
    /// <summary>
    /// All string members default to empty rather than null, so an absent field reads as an empty
    /// string.
    /// </summary>
    public string LicenseId { get; init; } = string.Empty;
    public string InstallationId { get; init; } = string.Empty;
    public string SeatId { get; init; } = string.Empty;
    public string Edition { get; init; } = string.Empty;
    public string ProductId { get; init; } = string.Empty;
    /// <summary>
    /// Timestamps are plain long tick counts; this class enforces no ordering between them.
    /// </summary>
    public long IssuedAtUtcTicks { get; init; }
    public long NotBeforeUtcTicks { get; init; }
    public long RefreshRequiredAtUtcTicks { get; init; }
    public long ExpiresAtUtcTicks { get; init; }
    public bool NativeEngineClaim { get; init; }
    public bool BacktestClaim { get; init; }
    public bool OptimizationClaim { get; init; }
    public bool PortfolioBacktestClaim { get; init; }
    public bool PortfolioOptimizationClaim { get; init; }
    public bool OfflineExecutionClaim { get; init; }
    public bool LiveTradingClaim { get; init; }
    public long OnlineValidUntilUtcTicks { get; init; }
    public string AllowedBuildChannel { get; init; } = string.Empty;
    public string MinimumVersion { get; init; } = string.Empty;
    /// <summary>
    /// Count limits default to zero and are not range-checked here.
    /// </summary>
    public int RequiredHardwareMatches { get; init; }
    public int MaxConcurrentSessions { get; init; }
    public int MaxOptimizationPopulation { get; init; }
    /// <summary>
    /// Hash and thumbprint values are plain strings with no format checked by this class.
    /// </summary>
    public string MachineGuidHash { get; init; } = string.Empty;
    public string SmbiosUuidHash { get; init; } = string.Empty;
    public string SystemDriveHash { get; init; } = string.Empty;
    public string ExpectedHostSignerThumbprint { get; init; } = string.Empty;
    public string ExpectedDllSignerThumbprint { get; init; } = string.Empty;
    public string ExpectedHostFileHash { get; init; } = string.Empty;
    public string ExpectedManagedAssemblyFileHash { get; init; } = string.Empty;
    public string ExpectedDllFileHash { get; init; } = string.Empty;
    public string ExpectedPackageManifestHash { get; init; } = string.Empty;
    public string ExpectedStorePackageFamilyName { get; init; } = string.Empty;
}
