/*
 * Loads locally stored licensing state from disk: a signed license envelope, trimmed entitlement
 * text, a queue of notice acceptances and a notice-status response. Each method resolves its path
 * through a helper on the class and returns null when no file exists. JSON is deserialized with
 * the source-generated LicenseJsonContext metadata. The envelope reader lets exceptions propagate,
 * while the other three turn I/O (and, where parsed, JSON) failures into null, two of them logging
 * a warning.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    /// <summary>
    /// There is no catch here, so malformed JSON or read errors reach the caller as exceptions; a
    /// file holding the JSON literal null also yields null.
    /// </summary>
    private async Task<SignedLicenseEnvelope?> RequestLicenseAsync(CancellationToken cancellationToken)
    {
        string id = GetLicensePath();
        if (!File.Exists(id))
        {
            return null;
        }

        await using FileStream fileStream = File.OpenRead(id);
        JsonTypeInfo<SignedLicenseEnvelope> jsonTypeInfo = LicenseJsonContext.Default.SignedLicenseEnvelope;
        return await JsonSerializer.DeserializeAsync(fileStream, jsonTypeInfo, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private async Task<string?> LoadEntitlementJsonAsync(CancellationToken cancellationToken)
    {
        string text = GetLockPath();
        if (!File.Exists(text))
        {
            return null;
        }

        try
        {
            string text2 = (await File.ReadAllTextAsync(text, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).Trim();
            // Empty or whitespace-only content counts as absent: for example "  \n" trims to
            // length 0 and returns null.
            return (text2.Length == 0) ? default(string) : text2;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async Task<List<LicenseNoticeQueuedAcceptance>?> LoadAcceptanceQueueAsync(CancellationToken cancellationToken)
    {
        string id = GetStoragePath();
        if (!File.Exists(id))
        {
            return null;
        }

        // The file is opened outside the try, so an IOException raised while opening escapes
        // instead of being logged.
        await using FileStream fileStream = File.OpenRead(id);
        try
        {
            JsonTypeInfo<List<LicenseNoticeQueuedAcceptance>> jsonTypeInfo = LicenseJsonContext.Default.ListLicenseNoticeQueuedAcceptance;
            return await JsonSerializer.DeserializeAsync(fileStream, jsonTypeInfo, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex) when (ex is JsonException || ex is IOException)
        {
            LoggerExtensions.LogWarning(logger, ex, "licensing: queued license-notice acceptance file could not be parsed or was unreadable.");
            return null;
        }
    }

    private async Task<LicenseNoticeStatusApiResponse?> FetchNoticeStatusAsync(CancellationToken cancellationToken)
    {
        string text = GetLicensePath2();
        if (!File.Exists(text))
        {
            // The fallback is only tried when the primary file is missing.
            text = Path.Combine(GetCacheDirectory(), "license_notice_snapshot.json");
            if (!File.Exists(text))
            {
                return null;
            }
        }

        try
        {
            await using FileStream fileStream = File.OpenRead(text);
            JsonTypeInfo<LicenseNoticeStatusApiResponse> jsonTypeInfo = LicenseJsonContext.Default.LicenseNoticeStatusApiResponse;
            LicenseNoticeStatusApiResponse? licenseNoticeStatusApiResponse = await JsonSerializer.DeserializeAsync(fileStream, jsonTypeInfo, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // A parsed response that fails IsNoticeStatusValid is dropped as if absent, without
            // trying the cache fallback.
            return (licenseNoticeStatusApiResponse != null && IsNoticeStatusValid(licenseNoticeStatusApiResponse)) ? licenseNoticeStatusApiResponse : null;
        }
        catch (Exception ex) when (ex is JsonException || ex is IOException)
        {
            LoggerExtensions.LogWarning(logger, ex, "licensing: snapshot cache file could not be parsed or was unreadable.");
            return null;
        }
    }
}
