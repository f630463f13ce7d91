/*
 * Stores signed license envelopes and installation values on disk, and runs license operations one
 * at a time behind a shared gate. SaveLicenseAsync serializes the envelope to UTF-8 JSON, writes
 * it through WriteBytesAsync, and then refreshes the acceptance cache from the envelope's payload.
 * WriteBytesAsync writes the bytes to a uniquely named temporary file next to the target, then
 * moves it over the target, so the target is replaced only after the full content has been
 * written. ProcessInstallationAsync writes a trimmed value, capped at 200 characters, to the lock
 * path.
 */
using System.Runtime.CompilerServices;

namespace WELVORO.Licensing.Client;

using System;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class NativeLicenseService
{
    private async Task SaveLicenseAsync(SignedLicenseEnvelope envelope, CancellationToken cancellationToken = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, LicenseJsonContext.Default.SignedLicenseEnvelope);
        // The acceptance cache is updated only after this write completes, so a failed or
        // cancelled write leaves the cache untouched.
        await WriteBytesAsync(GetLicensePath(), bytes, cancellationToken).ConfigureAwait(false);
        var payload = envelope.ReadPayload();
        UpdateAcceptanceCache(payload.LicenseId, payload.InstallationId);
    }

    private async Task<T> RunLicenseOperationAsync<T>(Func<Task<T>> valueFactory, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancellation while waiting throws without reaching
        // the Release in the finally block.
        await refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            return await valueFactory().ConfigureAwait(false);
        }
        finally
        {
            refreshGate.Release();
        }
    }

    private static async Task WriteBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(path);
        Directory.CreateDirectory(directory!);

        if (!OperatingSystem.IsWindows())
        {
            // Limits the directory to the owner on every call on non-Windows systems, including
            // when the directory already existed.
            File.SetUnixFileMode(directory!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // The new GUID gives each write its own temporary name, and CreateNew below makes the open
        // fail rather than reuse an existing file.
        string tempPath = path + Localization.StringTable.Text227() + Guid.NewGuid().ToString(Localization.StringTable.Text142()) + Localization.StringTable.Text332();

        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.Asynchronous
            };

            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            await using (var stream = new FileStream(tempPath, options))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this delete only
            // runs when writing or moving failed.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private async Task ProcessInstallationAsync(string value, CancellationToken cancellationToken)
    {
        // Null, empty or whitespace-only values leave any existing lock file unchanged.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        string path = GetLockPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        string trimmed = value.Trim();
        // The file is overwritten each time, and a 250-character trimmed value keeps only its
        // first 200 characters.
        await File.WriteAllTextAsync(path,
                trimmed.Length <= 200 ? trimmed : trimmed[..200],
                cancellationToken)
            .ConfigureAwait(false);
    }
}
