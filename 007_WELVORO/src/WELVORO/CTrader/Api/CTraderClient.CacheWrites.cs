/*
 * Paces outgoing requests per key and writes client state to disk as JSON. SendInternalAsync first
 * waits out any recorded retry-after instant, then waits out the rest of the minimum gap since the
 * last send for the same key, then stamps the send time. Both writers build a uniquely named
 * temporary path beside the target file. Symbol-cache failures are only logged, while credential
 * saving throws on invalid input and lets its errors propagate.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Security;
using Localization;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{

    private async Task SendInternalAsync(ProtoOAPayloadType payloadType, CancellationToken ct)
    {
        string accountKey = BuildDiagnosticText(payloadType);
        // A null key means this payload is not paced, so no waiting and no timestamp are recorded.
        if (accountKey == null)
        {
            return;
        }

        TimeSpan remaining = GetRetryDelay(payloadType);
        // A zero or negative gap also skips pacing entirely, leaving RefreshTimestamps untouched.
        if (remaining <= TimeSpan.Zero)
        {
            return;
        }

        if (LastSubscribeTimes.TryGetValue(accountKey, out DateTime retryAfter))
        {
            TimeSpan wait = retryAfter - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, ct);
            }
            else
            {
                // A retry-after instant that has already passed is removed so later sends skip
                // this check.
                LastSubscribeTimes.TryRemove(accountKey, out _);
            }
        }

        if (RefreshTimestamps.TryGetValue(accountKey, out DateTime lastSent))
        {
            TimeSpan elapsed = DateTime.UtcNow - lastSent;
            // Example: with a 2 s gap and the last send 0.5 s ago, the delay is 1.5 s; if 3 s have
            // passed, the delay is negative and there is no wait.
            TimeSpan delay = remaining - elapsed;
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, ct);
            }
        }

        // The time is stamped only after the waits finish, so a cancelled delay throws before this
        // line and records nothing.
        RefreshTimestamps[accountKey] = DateTime.UtcNow;
    }

    private async Task WriteSymbolCacheAsync(IReadOnlyDictionary<string, long> symbols, DateTime refreshedAt, CancellationToken ct)
    {
        try
        {
            string filePath = GetCredentialsPath();
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            string tempPath = filePath + StringTable.StringEntry101() + Guid.NewGuid().ToString(StringTable.StringEntry229()) + StringTable.StringEntry230();
            string json = JsonSerializer.Serialize(new AccountSession
            {
                Version = 1,
                AccountId = configuration.AccountId,
                IsDemo = configuration.IsDemo,
                CredentialProfileId = configuration.CredentialProfileId,
                Host = configuration.Host,
                Port = configuration.Port,
                RefreshedAtUtc = refreshedAt,
                Symbols = symbols
                    .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase)
            }, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(tempPath, json, ct);
            // Writing the whole file first and then moving it over the target with overwrite keeps
            // a partly written cache from replacing the existing one.
            File.Move(tempPath, filePath, true);
            logger?.LogInformation(StringTable.CachedString808(), symbols.Count, configuration.AccountId, filePath);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, StringTable.CachedString809(), configuration.AccountId);
        }
    }

    private async Task SaveCredentialsAsync(string profileName, string token, long accountId)
    {
        if (string.IsNullOrWhiteSpace(profileName) || string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException(StringTable.CachedString810());
        }

        string credentialPath = Path.Combine(CTraderApplicationCredentials.GetStateDirectory(), registryKey);
        string json = BuildCredentialsJson(profileName, token, accountId);
        SensitivePathPermissions.CreateDirectoryOwnerOnly(Path.GetDirectoryName(credentialPath));
        string tempPath = credentialPath + StringTable.StringEntry101() + Guid.NewGuid().ToString(StringTable.StringEntry229()) + StringTable.StringEntry230();
        await SeedCredentialsFileAsync(credentialPath, tempPath, json);
        // The sign-in registry entry is cleared only after seeding succeeds.
        CTraderSignInRegistry.Clear(registryKey);
        logger?.LogInformation(StringTable.CachedString811(), credentialPath);
    }
}
