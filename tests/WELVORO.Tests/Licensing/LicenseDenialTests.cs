using System.Net;
using LicenseDenialCodes;
using WELVORO.Licensing.Client;
using Xunit;

namespace WELVORO.Tests.Licensing;

public class LicenseDenialTests
{
    private static Task<LicenseFailure> Answer(HttpStatusCode status, string body) =>
        LicenseFailure.FromResponseAsync(new HttpResponseMessage(status) { Content = new StringContent(body) }, CancellationToken.None);

    /// <summary>
    /// A denial code in the license service's error answer decides the denial kind; only a client
    /// error with a known code is taken as the account's state.
    /// </summary>
    [Fact]
    public async Task DenialCodesMapToTheirKind()
    {
        var suspended = await Answer(HttpStatusCode.Forbidden, "{\"code\":\"license_suspended\",\"message\":\"Seat suspended\"}");
        Assert.Equal(LicenseDenialKind.Suspended, suspended.Kind);
        Assert.True(suspended.IsAuthoritative);
        Assert.Equal("Refresh failed: Seat suspended", suspended.Describe("Refresh failed"));

        var signIn = await Answer(HttpStatusCode.Unauthorized, "{\"error\":\"session_expired\"}");
        Assert.Equal(LicenseDenialKind.SignInRequired, signIn.Kind);
        Assert.True(signIn.IsAuthoritative);

        Assert.False((await Answer(HttpStatusCode.BadGateway, "{\"code\":\"license_suspended\"}")).IsAuthoritative);
        Assert.False((await Answer(HttpStatusCode.Forbidden, "<html>denied</html>")).IsAuthoritative);
        Assert.False((await Answer(HttpStatusCode.Forbidden, "{\"code\":\"no_such_code\"}")).IsAuthoritative);

        // A sign-in-required denial keeps only a code of its own kind.
        Assert.Null(LicenseDenial.WithSignInRequired("license_suspended").Code);
        Assert.Equal("session_expired", LicenseDenial.WithSignInRequired("session_expired").Code);
    }
}
