/*
 * Builds a transport for the given host, port and timeout with its flag off and no certificate
 * callback.
 */
using System;
using System.Net.Security;
using App.Trading;

namespace ConnectionFactories;

internal sealed class PlainConnectionFactory : IScheduler
{
	public ICTraderConnection Schedule(string host, int port, TimeSpan timeout)
	{
		return new TcpTransport(host, port, timeout, false, (RemoteCertificateValidationCallback)null);
	}
}
