/*
 * Builds connections that go through the connect-service authority, so the authority opens each
 * stream for the original host and port.
 */
using System;
using System.IO;
using System.Threading;
using WELVORO.CTrader.Api.Connect;
using App.Trading;

namespace ConnectionFactories;

internal sealed class AuthorizedConnectionFactory : IScheduler
{
	public ICTraderConnection Schedule(string host, int port, TimeSpan timeout)
	{
		// This local is the one the stream-opening lambda captures, so the transport and the
		// authority share one port.
		int remotePort = port;
		ICTraderConnectAuthority cTraderConnectAuthority = CTraderConnect.RequireAuthority();
		// The timeout is raised to at least ConnectTimeout plus 5 s; a 10 s request with a 15 s
		// ConnectTimeout becomes 20 s.
		return new TcpTransport(host, remotePort, Max(timeout, CTraderConnectClient.ConnectTimeout + TimeSpan.FromSeconds(5.0)), (Stream stream, CancellationToken cancellationToken) => cTraderConnectAuthority.OpenAsync(stream, host, remotePort, cancellationToken));
	}

	private static TimeSpan Max(TimeSpan first, TimeSpan second)
	{
		if (first > second)
		{
			return first;
		}
		return second;
	}
}
