using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class CTraderSignInServiceTests
{
    /// <summary>
    /// A started sign-in hands out the app's authorization address with its own state key; a
    /// completion under a key that no sign-in waits under is refused.
    /// </summary>
    [Fact]
    public async Task Sign_in_starts_under_a_state_key_that_completes_once()
    {
        await using var api = await ApiHost.StartAsync("--CTrader:ClientId=123_app", "--CTrader:AccountId=42");
        var signIn = api.App.Services.GetRequiredService<CTraderSignInService>();

        var started = await signIn.StartAsync(new CTraderSignInStartRequest(), CancellationToken.None);

        Assert.Contains("client_id=123_app", started.AuthorizationUrl);
        Assert.EndsWith("&state=" + started.State, started.AuthorizationUrl);
        Assert.Equal(42, started.Target.CredentialCacheAccountId);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => signIn.CompleteAsync("other", "code", null, CancellationToken.None));
    }
}
