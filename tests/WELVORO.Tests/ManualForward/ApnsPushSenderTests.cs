/*
 * Builds the push sender over a handler that records requests, with a clock the test can move and
 * a freshly generated P-256 key written to a temporary PEM file. Moving the clock shows the
 * provider token is cached for 24 minutes and reissued at 25. The test then ends a Live Activity
 * on a token the service answers as gone, and checks the result, the sandbox URL, the topic suffix
 * and the JSON body.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Services.DevicePush;
using Xunit;

namespace WELVORO.Tests.ManualForward;

/// <summary>The push sender's signed provider token and its answers to the push service's replies.</summary>
public sealed class ApnsPushSenderTests
{
    /// <summary>
    /// Records each request together with its body, and answers every call with the one status
    /// given at construction.
    /// </summary>
    private sealed class Replies(HttpStatusCode status) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request in these tests carries a body, so the content is read without a null
            // check.
            Seen.Add((request, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(status);
        }
    }

    [Fact]
    public async Task TheProviderTokenIsReusedFor25MinutesAndAnEndedActivityToAGoneTokenIsReportedGone()
    {
        var keyPath = Path.GetTempFileName();
        // The key object lives only long enough to be exported; the sender loads the key from the
        // file path.
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        try
        {
            var now = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            var replies = new Replies(HttpStatusCode.Gone);
            // The last argument is the clock; the lambda captures now, so assigning to now moves
            // the sender's time.
            var sender = new ApnsPushSender(new HttpClient(replies), new DevicePushOptions { ApnsTeamId = "team", ApnsKeyId = "kid", ApnsKeyPath = keyPath },
                NullLogger<ApnsPushSender>.Instance, () => now);

            var first = sender.GetProviderToken();
            // At 24 minutes the cached token is still returned unchanged.
            now = now.AddMinutes(24);
            Assert.Equal(first, sender.GetProviderToken());
            // At 25 minutes in total a new token is issued, so reuse ends at the 25-minute mark.
            now = now.AddMinutes(1);
            Assert.NotEqual(first, sender.GetProviderToken());
            // Three dot-separated parts: the JWT compact form of header, claims and signature.
            Assert.Equal(3, first.Split('.').Length);

            // An alert notice stops at ProviderCatalog.FbH (its category key); a Live Activity update does not.
            var result = await sender.SendLiveActivityAsync(new DeviceRegistration("abcdef123456", "app.topic", DevicePushOptions.Sandbox), "activity-token",
                new LiveActivityState("+12.50", false, "1 position", "101.2", "open") { Ended = true, DismissalEpochSeconds = 1_704_070_800 });

            // A 410 Gone reply maps to the shared GoneResult instance, which Assert.Same checks by
            // reference.
            Assert.Same(DevicePushResult.GoneResult, result);
            var (request, body) = Assert.Single(replies.Seen);
            // The sandbox environment selects the sandbox host, and the activity token, not the
            // device token, ends the path.
            Assert.Equal(DevicePushOptions.ApnsSandboxHost + "/3/device/activity-token", request.RequestUri!.ToString());
            // Live Activity pushes add the push-type suffix to the registration's topic.
            Assert.Equal("app.topic.push-type.liveactivity", request.Headers.GetValues("apns-topic").Single());
            Assert.Contains("\"event\":\"end\"", body);
            Assert.Contains("\"dismissal-date\":1704070800", body);
        }
        finally
        {
            File.Delete(keyPath);
        }
    }
}
