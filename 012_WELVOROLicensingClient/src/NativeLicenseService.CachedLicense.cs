/*
 * Reads cached license and settings state and shapes service responses. RefreshAsync fetches the
 * current status and combines it with the caller's text into a RefreshLicenseResponse.
 * LoadCachedLicenseAsync turns the storage file into a LicenseDenial, or null when there is
 * nothing cached. ReadResponseBodyAsync pulls a message out of an HTTP error body only when that
 * body has the expected shape.
 */
using WELVORO.Execution;
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LicenseDenialCodes;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    public async Task<UserTradingSettingsResponse?> GetUserTradingSettingsAsync(CancellationToken ct = default)
    {
        // Only the Settings part of the read result is returned; anything else it carries is
        // dropped.
        UserTradingSettingsRead read = await ReadUserTradingSettingsAsync(ct).ConfigureAwait(false);
        return read.Settings;
    }

    public async Task<RefreshLicenseResponse> RefreshAsync(string rawStatus, CancellationToken ct = default)
    {
        NativeLicenseStatusResponse status = await GetStatusAsync(ct).ConfigureAwait(false);

        // The hint depends only on whether status.Status equals one table string.
        string statusHint = status.Status == StringTable.Text131() ? StringTable.Text311() : StringTable.Text310();

        string trimmedPassword = rawStatus.TrimEnd();

        // A table suffix is appended unless the trimmed text already ends in '.', '!' or '?'; for
        // example, "Done" gets the suffix but "Done!" does not.
        if(!trimmedPassword.EndsWith('.') && !trimmedPassword.EndsWith('!') && !trimmedPassword.EndsWith('?'))
        {
            trimmedPassword += StringTable.Text227();
        }

        return new RefreshLicenseResponse
        {
            Status = StringTable.Text312(),
            Message = string.Concat(trimmedPassword, StringTable.Text125(), statusHint),
            LicenseStatus = status
        };
    }

    private async Task<LicenseDenial?> LoadCachedLicenseAsync(CancellationToken ct)
    {
        string path = GetStoragePath();

        // A missing file is treated as having no cached license.
        if(!File.Exists(path))
        {
            return null;
        }

        try
        {
            byte[] storedBytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            return LicenseDenial.FromJson(storedBytes);
        }
        catch(Exception ex) when(ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
        {
            // Other read or access failures are logged and mapped to a sign-in-required denial
            // instead of null.
            logger.LogWarning(ex, StringTable.Text313());
            return LicenseDenial.WithSignInRequired(null);
        }
    }

    private static async Task<string?> ReadResponseBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // Any body that is not a JSON object, lacks a string message, or has a kind not equal
            // to the table value (compared case-insensitively) gives null.
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;

            if(root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if(!root.TryGetProperty(StringTable.Text314(), out JsonElement messageElement) || messageElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            if(!root.TryGetProperty(StringTable.Text315(), out JsonElement kindElement)
                || kindElement.ValueKind != JsonValueKind.String
                || !string.Equals(kindElement.GetString(), StringTable.Text280(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string? message = messageElement.GetString();
            // A message that is empty or only whitespace also counts as none.
            return string.IsNullOrWhiteSpace(message) ? null : message;
        }
        catch(JsonException)
        {
            return null;
        }
    }
}
