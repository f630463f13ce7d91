/*
 * Reads and creates a per-installation state file: the stored key and the license token are
 * returned together as a device credential, and a new identifier is generated and saved when the
 * file is absent. Both methods use the same state path, so an identifier written here later
 * becomes the returned key.
 */
using WELVORO.Execution;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    /// <summary>
    /// Returns null instead of throwing when the state file is missing or either value is blank.
    /// </summary>
    public async Task<(string Key, string Token)?> GetDeviceCredentialAsync(
        CancellationToken ct)
    {
        var path = GetStatePath();

        if (!File.Exists(path))
            return null;

        // Trimming drops surrounding whitespace, such as a trailing newline.
        var key = (await File.ReadAllTextAsync(path, ct)
            .ConfigureAwait(false)).Trim();

        var token = await ReadLicenseFileAsync(ct).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(token))
            return null;

        return (key, token);
    }

    private async Task<NativeLicenseStatusResponse> GetOperationalStatusAsync(
        CancellationToken ct)
    {
        // When licensing is disabled, GetStatusAsync is skipped and local validation is used,
        // falling back to a disabled status if it returns null.
        if (!licensingConfiguration.Enabled)
        {
            ct.ThrowIfCancellationRequested();

            return ValidateLicenseStatus() ?? CreateDisabledStatus();
        }

        return await GetStatusAsync(ct).ConfigureAwait(false);
    }

    private async Task<string> EnsureInstallationIdAsync(
        CancellationToken ct)
    {
        var path = GetStatePath();

        if (File.Exists(path))
            return (await File.ReadAllTextAsync(path, ct)
                .ConfigureAwait(false)).Trim();

        var installationId = System.Guid.NewGuid().ToString(Localization.StringTable.Text142());

        // Creates the parent folder first so the first write doesn't fail.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        await WriteBytesAsync(
            path,
            System.Text.Encoding.UTF8.GetBytes(installationId),
            ct).ConfigureAwait(false);

        return installationId;
    }
}
