/*
 * Holds a gateway session cookie, CSRF token, optional session id and capture time.
 */
using System;

namespace WELVORO.InteractiveBrokers
{
	public sealed record InteractiveBrokersGatewaySessionInfo(
		string
		  SessionCookie,
		string
		  CsrfToken,
		string?
		  SessionId,
		DateTime
		  CapturedAtUtc);
}
