/*
 * Sends Apple push notifications over HTTP/2: ordinary alerts through SendAsync and live-activity
 * updates through SendLiveActivityAsync. Each send picks the sandbox or production host from the
 * registration's environment, gets a signed provider token from GetProviderToken, builds the JSON
 * body with Build and posts it with that token as a bearer header. Provider tokens are cached per
 * key id under a lock, so concurrent sends share them. A 410 response comes back as GoneResult,
 * and every other response comes back as Ok, with throttling and other failures only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.DevicePush;

/// <summary>
/// Native APNs HTTP/2 provider-token sender for user alerts and live-activity updates.
/// Own ES256 .p8 key per environment → .com production and .sandbox.push.apple.com TestFlight
/// (see DevicePushOptions). The ES256 provider token is cached per key and reused until it ages out.
/// </summary>
public sealed class ApnsPushSender(
    HttpClient http, DevicePushOptions options, ILogger<ApnsPushSender> log,
    Func<DateTimeOffset>? clock = null) : IDevicePushSender
{
    private readonly object _jwtLock = new();
    /// <summary>
    /// Maps a key id to its signed token and the time it was signed. It is read and written only
    /// while holding _jwtLock.
    /// </summary>
    private readonly Dictionary<string, (string Token, DateTimeOffset At)> _jwtCache = new();
    /// <summary>
    /// Injectable clock used both for token age and for the live-activity timestamp, so tests can
    /// control both.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc = clock ?? (() => DateTimeOffset.UtcNow);

    internal string GetProviderToken(string env = "production")
    {
        // Only an exact Sandbox value with sandbox settings present selects the sandbox key. Any
        // other value, or a sandbox request without sandbox settings, falls back to the production
        // key and key id.
        var (keyPath, keyId) = env == DevicePushOptions.Sandbox && options.ApnsSandboxConfigured
            ? (options.ApnsSandboxKeyPath, options.ApnsSandboxKeyId)
            : (options.ApnsKeyPath, options.ApnsKeyId);
        lock (_jwtLock)
        {
            var now = _nowUtc();
            // A token is reused while it is younger than 25 minutes. For example, a token signed
            // at 10:00 is returned at 10:24, and a call at 10:25 signs a new one.
            if (_jwtCache.TryGetValue(keyId, out var cached) && now - cached.At < TimeSpan.FromMinutes(25))
                return cached.Token;

            var header = JsonSerializer.Serialize(new { alg = "ES256", kid = keyId });
            var claims = JsonSerializer.Serialize(new { iss = options.ApnsTeamId, iat = now.ToUnixTimeSeconds() });
            using var ecdsa = ECDsa.Create();
            // The key file is read and parsed only on a cache miss, and this happens inside the
            // lock, so concurrent callers wait rather than sign twice.
            ecdsa.ImportFromPem(File.ReadAllText(keyPath));
            var signingInput = B64(Encoding.UTF8.GetBytes(header)) + "." + B64(Encoding.UTF8.GetBytes(claims));
            // The IEEE P1363 format yields raw r||s (64 bytes for P-256), which is what a JWS
            // ES256 signature expects, rather than DER encoding.
            var sig = ecdsa.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            var token = signingInput + "." + B64(sig);
            // The stored time is the signing time, so the 25-minute age check counts from the
            // moment of signing.
            _jwtCache[keyId] = (token, now);
            return token;
        }
    }

    public async Task<DevicePushResult> SendAsync(DeviceRegistration target, DevicePushNotice notice)
    {
        var sandbox = target.Environment == DevicePushOptions.Sandbox;
        var host = sandbox ? DevicePushOptions.ApnsSandboxHost : DevicePushOptions.ApnsHost;
        var jwt = GetProviderToken(sandbox ? DevicePushOptions.Sandbox : DevicePushOptions.Production);
        // CollapseId wins when set, otherwise OpenId is used. A null or empty result leaves out
        // thread-id.
        var group = notice.CollapseId ?? notice.OpenId;
        var payload = Build(writer =>
        {
            writer.WriteStartObject("aps");
            writer.WriteStartObject("alert");
            writer.WriteString("title", notice.Title);
            writer.WriteString("body", notice.Body);
            writer.WriteEndObject();
            // A quiet notice is sent without a sound but with the time-sensitive interruption
            // level. A normal notice plays the default sound.
            if (notice.Quiet) writer.WriteString("interruption-level", "time-sensitive");
            else writer.WriteString("sound", "default");
            writer.WriteString(Resources.ProviderCatalog.FbH(), notice.Kind);
            writer.WriteEndObject();
            writer.WriteString("kind", notice.Kind);
            if (!string.IsNullOrEmpty(group)) writer.WriteString("thread-id", group);
            // The nested open object is filled by the value's own WriteFields, so its keys are
            // defined there.
            if (notice.Open is { } open) { writer.WriteStartObject("open"); open.WriteFields(writer); writer.WriteEndObject(); }
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{host}/3/device/{target.DeviceToken}");
        // Requests HTTP/2 for the APNs endpoint.
        request.Version = new Version(2, 0);
        request.Headers.TryAddWithoutValidation("authorization", $"bearer {jwt}");
        request.Headers.TryAddWithoutValidation("apns-topic", target.Topic);
        request.Headers.TryAddWithoutValidation("apns-push-type", "alert");
        request.Headers.TryAddWithoutValidation("apns-priority", "10");
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request);
        // A 410 is the only status callers can tell apart. Anything else, including 429 and other
        // errors, is logged below and still returns Ok.
        if (response.StatusCode == System.Net.HttpStatusCode.Gone)
            return DevicePushResult.GoneResult;
        if ((int)response.StatusCode == 429) log.LogWarning("APNs throttled {Token}", Short(target.DeviceToken));
        else if (!response.IsSuccessStatusCode)
            log.LogWarning("APNs {Status} for {Token}", response.StatusCode, Short(target.DeviceToken));
        return DevicePushResult.Ok;
    }

    public async Task<DevicePushResult> SendLiveActivityAsync(DeviceRegistration target,
        string activityToken, LiveActivityState state)
    {
        var sandbox = target.Environment == DevicePushOptions.Sandbox;
        var host = sandbox ? DevicePushOptions.ApnsSandboxHost : DevicePushOptions.ApnsHost;
        var jwt = GetProviderToken(sandbox ? DevicePushOptions.Sandbox : DevicePushOptions.Production);
        // The timestamp comes from the same injectable clock, in Unix seconds.
        var timestamp = _nowUtc().ToUnixTimeSeconds();
        var ended = state.Ended;
        long? staleAfter = state.DismissalEpochSeconds;
        var payload = Build(writer =>
        {
            writer.WriteStartObject("aps");
            writer.WriteNumber("timestamp", timestamp);
            writer.WriteString("event", ended ? "end" : "update");
            writer.WriteStartObject("content-state");
            writer.WriteString("pnl", state.Pnl);
            writer.WriteBoolean("losing", state.Losing);
            writer.WriteString("positions", state.Positions);
            writer.WriteString("lastSeen", state.Price);
            writer.WriteString("status", state.Status);
            writer.WriteEndObject();
            // dismissal-date is written only for an end event that has a dismissal time. Update
            // events never carry it.
            if (ended && staleAfter.HasValue)
                writer.WriteNumber("dismissal-date", staleAfter.Value);
            writer.WriteEndObject();
        });
        // The live-activity request is posted to the activity token, not the registration's device
        // token, though the host still follows the registration's environment.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{host}/3/device/{activityToken}");
        request.Version = new Version(2, 0);
        request.Headers.TryAddWithoutValidation("authorization", $"bearer {jwt}");
        // The live-activity topic is the app topic with .push-type.liveactivity appended.
        request.Headers.TryAddWithoutValidation("apns-topic", target.Topic + ".push-type.liveactivity");
        request.Headers.TryAddWithoutValidation("apns-push-type", "liveactivity");
        request.Headers.TryAddWithoutValidation("apns-priority", "10");
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request);
        if (response.StatusCode == System.Net.HttpStatusCode.Gone)
            return DevicePushResult.GoneResult;
        if ((int)response.StatusCode == 429)
            log.LogWarning("APNs live-activity throttled {Token}", Short(activityToken));
        else if (!response.IsSuccessStatusCode)
            log.LogWarning("APNs live-activity {Status} for {Token}", response.StatusCode, Short(activityToken));
        return DevicePushResult.Ok;
    }

    private static string Build(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        // Disposing the writer flushes its buffer into the stream. ToArray must come after this
        // block, or the output would be incomplete.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Base64url without padding. For example, "ab+/cd==" becomes "ab-_cd".
    /// </summary>
    private static string B64(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Keeps only the first 8 characters for logs. Tokens of 8 or fewer characters, and null, are
    /// returned unchanged.
    /// </summary>
    private static string Short(string token) =>
        token is { Length: > 8 } ? token[..8] : token;
}
