/*
 * Builds transports with the flag set and an optional certificate callback fixed when the factory
 * is built, so every connection it makes shares that callback.
 */
using System;
using System.Net.Security;
using App.Trading;

namespace ConnectionFactories;

internal sealed class ValidatedConnectionFactory : IScheduler
{
	/// <summary>
	/// Null leaves certificate checking to the transport's default handling.
	/// </summary>
	private readonly RemoteCertificateValidationCallback? remoteCertificateValidationCallback;

	/// <param name="remoteCertificateValidationCallback">Optional certificate validation hook.</param>
	public ValidatedConnectionFactory(RemoteCertificateValidationCallback? remoteCertificateValidationCallback = null)
	{
		this.remoteCertificateValidationCallback = remoteCertificateValidationCallback;
	}

	public ICTraderConnection Schedule(string host, int port, TimeSpan timeout)
	{
		return new TcpTransport(host, port, timeout, true, this.remoteCertificateValidationCallback);
	}
}
