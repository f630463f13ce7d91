/*
 * Contract for wrapping a TCP stream for a given host and exchanging an authorization code for
 * OAuth tokens.
 */
using OpenAPI.Net;
using System.Net.Security;

namespace WELVORO.CTrader.Api.Connect;

public interface ICTraderConnectAuthority
{
    Task<Stream> OpenAsync(Stream tcp, string host, int port, CancellationToken cancellationToken);

    Task<CTraderOAuthTokens> ExchangeAuthorizationCodeAsync(string redirectUri, string code, CancellationToken cancellationToken);
}
