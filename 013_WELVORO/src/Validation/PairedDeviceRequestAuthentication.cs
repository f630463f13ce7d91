/*
 * Authenticates requests that carry a paired-device token. It first checks the request against the
 * listener's own authentication and transport rules, then requires a single well-formed
 * PairedDevice header. Finally it tries the listener's GUI revocation path and the device
 * registry, and wipes the token bytes afterwards.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Security;
using WELVORO.Api.Security.DeviceAccess;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;

namespace Validation;

/// <summary>
/// Scheme name the Authorization header must carry, compared case-insensitively.
/// </summary>
public static class PairedDeviceAuthenticationDefaults
{
	public const string Scheme = "PairedDevice";
}

internal sealed partial class DeviceAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
	private readonly SecuredApiListener listener;

	protected override Task<AuthenticateResult> HandleAuthenticateAsync()
	{
		var authentication = Context.RequestServices.GetService<ApiListener>();
		var registry = Context.RequestServices.GetService<PairedDeviceRegistry>();
		// A missing ApiListener service makes this false, so the request counts as
		// unauthenticated.
		var isAuthenticated = authentication?.IsAuthenticated(Context) == true;

		// Unauthenticated loopback requests skip the HTTPS check; authenticated requests and every
		// other mode fall to the else branch and need HTTPS.
		if (!isAuthenticated && listener.Mode == ApiListenerSecurityMode.LoopbackOnly)
		{
			if (!listener.RequiresBearer)
				return Task.FromResult(CreateResult(ApiSecurityText.S("Security.RequestUnauthenticated"), null));
		}
		else if (!Request.IsHttps)
		{
			return Task.FromResult(AuthenticateResult.Fail(ApiSecurityText.S("Security.HttpsRequired")));
		}

		// With no header, other schemes decide; more than one header fails outright.
		if (!Request.Headers.Authorization.Any())
			return Task.FromResult(AuthenticateResult.NoResult());

		if (Request.Headers.Authorization.Count != 1)
			return Task.FromResult(AuthenticateResult.Fail(ApiSecurityText.S("Security.RequestUnauthenticated")));

		if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization[0], out var header))
			return Task.FromResult(AuthenticateResult.Fail(ApiSecurityText.S("Security.RequestUnauthenticated")));

		if (!string.Equals(header.Scheme, PairedDeviceAuthenticationDefaults.Scheme, StringComparison.OrdinalIgnoreCase))
			return Task.FromResult(AuthenticateResult.Fail(ApiSecurityText.S("Security.RequestUnauthenticated")));

		// Rejects empty, comma-separated or whitespace-containing parameters, so only one bare
		// token passes.
		if (string.IsNullOrEmpty(header.Parameter) || header.Parameter.Contains(',', StringComparison.Ordinal)
			|| header.Parameter.Any(char.IsWhiteSpace))
		{
			return Task.FromResult(AuthenticateResult.Fail(ApiSecurityText.S("Security.RequestUnauthenticated")));
		}

		var token = Encoding.UTF8.GetBytes(header.Parameter);
		try
		{
			// Tried only when the listener has not already authenticated the request.
			if (!isAuthenticated && listener.AuthorizeGuiRevocation(token))
				return Task.FromResult(CreateResult(ApiSecurityText.S("Security.AllowlistBlocked"), null));

			if (registry is null)
				return Task.FromResult(AuthenticateResult.Fail(ApiSecurityText.S("Security.RequestUnauthenticated")));

			if (!registry.TryAuthenticate(token, out var device) || device is null)
				return Task.FromResult(AuthenticateResult.Fail(ApiSecurityText.S("Security.RequestUnauthenticated")));

			// The device id is appended to the message and also passed as the second argument.
			return Task.FromResult(CreateResult(ApiSecurityText.S("Security.DeviceAuthenticated") + device.Id, device.Id));
		}
		finally
		{
			// Clears the token copy on every exit path, whether or not authentication succeeded.
			CryptographicOperations.ZeroMemory(token);
		}
	}
}
