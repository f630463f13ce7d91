/*
 * Reads and writes on-disk licensing state: a JSON queue of accepted notices, the license key file
 * and a stored denial record. The key file is unprotected per platform: DPAPI current-user scope
 * on Windows, Keychain protection on macOS, and raw bytes elsewhere. An unprotected macOS file is
 * rewritten through WriteLicenseFileAsync, so later reads take the protected path. Authoritative
 * failures are saved as a denial, then ProbeNativeEngine runs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LicenseDenialCodes;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    private async Task<List<LicenseNoticeQueuedAcceptance>> LoadQueuedAcceptancesAsync(CancellationToken cancellationToken)
    {
        var queuePath = GetQueuePath();
        if (!File.Exists(queuePath)) return [];
        try
        {
            await using var stream = File.OpenRead(queuePath);
            return await JsonSerializer.DeserializeAsync(stream, LicenseJsonContext.Default.ListLicenseNoticeQueuedAcceptance, cancellationToken).ConfigureAwait(false) ?? [];
        }
        catch (JsonException ex)
        {
            logger.LogWarning(ex, StringTable.Text317());
            // A corrupt queue is renamed aside with a UTC timestamp suffix, replacing any file of
            // that name, so the next load finds no queue and starts empty.
            File.Move(queuePath, queuePath + StringTable.Text318() + DateTime.UtcNow.ToString(StringTable.Text319()), true);
            return [];
        }
    }

    private async Task<string?> ReadLicenseFileAsync(CancellationToken cancellationToken)
    {
        var path = GetKeyPath();
        if (!File.Exists(path)) return null;
        var data = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // A macOS file that is not yet protected is read as plain UTF-8 text and written back in
        // protected form.
        if (OperatingSystem.IsMacOS() && !MacKeychainCredentialProtection.IsProtected(data))
        {
            var text = Encoding.UTF8.GetString(data);
            try
            {
                await WriteLicenseFileAsync(text, cancellationToken).ConfigureAwait(false);
            }
            finally { CryptographicOperations.ZeroMemory(data); }
            return text;
        }
        var unprotectedToken = OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser)
            : OperatingSystem.IsMacOS()
                ? MacKeychainCredentialProtection.Unprotect(data, Path.GetFullPath(path))
                : data;
        var context = unprotectedToken;
        // The decoded buffer is zeroed after use. On platforms other than Windows and macOS, this
        // is the same array read from disk.
        try { return Encoding.UTF8.GetString(context); }
        finally { CryptographicOperations.ZeroMemory(context); }
    }

    private async Task AcceptNoticeAsync(LicenseFailure failure, CancellationToken cancellationToken)
    {
        if (!failure.IsAuthoritative) return;
        var denial = failure.Kind == LicenseDenialKind.Suspended
            ? LicenseDenial.FromSuspended(failure.Code)
            : LicenseDenial.WithSignInRequired(failure.Code);
        if (denial.Kind == LicenseDenialKind.Suspended)
        {
            var cached = await LoadCachedLicenseAsync(cancellationToken).ConfigureAwait(false);
            // A cached sign-in-required record is kept rather than replaced by a suspension, but
            // the engine is still probed.
            if (cached != null && cached.Kind == LicenseDenialKind.SignInRequired)
            {
                ProbeNativeEngine();
                return;
            }
        }
        await WriteBytesAsync(GetStoragePath(), denial.ToJson(), cancellationToken).ConfigureAwait(false);
        ProbeNativeEngine();
        logger.LogWarning(StringTable.Text320(), denial.Kind, denial.Code);
    }
}
