using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Security;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class ProfessionalTierGateTests
{
    /// <summary>
    /// The gate the API's start registers asks the licence; turning licensing off in the settings
    /// does not pass it, since no licence holds the Professional edition.
    /// </summary>
    [Fact]
    public async Task The_started_API_refuses_the_Professional_tier_with_licensing_off()
    {
        await using var api = await ApiHost.StartAsync("--Licensing:Enabled=false");
        var gate = api.App.Services.GetRequiredService<IProfessionalTierGate>();

        Assert.IsType<NativeProfessionalTierGate>(gate);
        Assert.False(await gate.IsProfessionalAllowedAsync(CancellationToken.None));
    }
}
