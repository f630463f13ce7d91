/*
 * Checks that the client factory throws for a null configuration and for a "tws" connection with
 * port 0, before any client is built.
 */
using WELVORO.InteractiveBrokers;
using Xunit;

namespace WELVORO.Tests.InteractiveBrokers;

public class InteractiveBrokersClientFactoryTests
{
    [Fact]
    public void Create_refuses_a_missing_configuration_and_a_bad_tws_socket_before_any_client_exists()
    {
        Assert.Throws<ArgumentNullException>(() => InteractiveBrokersClientFactory.Create(null!));

        // Every setting except the port is valid, so the InvalidOperationException comes from the
        // port of 0.
        var tws = new InteractiveBrokersConfiguration
        {
            ConnectionType = "tws",
            AccountCode = "DU1234567",
            TwsHost = "127.0.0.1",
            TwsPort = 0,
            TwsClientId = 1,
            TwsConnectTimeoutSeconds = 5
        };
        Assert.Throws<InvalidOperationException>(() => InteractiveBrokersClientFactory.Create(tws));
    }
}
