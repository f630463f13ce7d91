/*
 * Tests a set of Alpaca keys by building a live broker client for them and connecting. The outcome
 * comes back as a response value, with two exceptions: missing keys throw the validation
 * exception, and cancellation propagates to the caller.
 */
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

/// <summary>
/// Checks Alpaca credentials by connecting a broker client with them, through the live broker
/// client factory, and closing it again.
/// </summary>
public sealed class AlpacaAccountCheckService(ILiveBrokerClientFactory brokerClientFactory)
{
    public async Task<AlpacaAccountCheckResponse> CheckAsync(AlpacaAccountCheckRequest request, CancellationToken cancellationToken)
    {
        // A key or secret that is null, empty or whitespace is refused before any client is built.
        if (string.IsNullOrWhiteSpace(request.ApiKey) || string.IsNullOrWhiteSpace(request.ApiSecret))
            throw new AlpacaAccountCheckValidationException("An Alpaca API key and secret are required.");
        ILiveBrokerClient? client = null;
        try
        {
            // The keys are trimmed, and a blank base URL becomes null, so no whitespace-only URL
            // reaches Normalize or the client.
            client = brokerClientFactory.Create(new LiveVenueConnectionOptions
            {
                ProviderId = TradingVenueIds.Alpaca,
                IsDemo = request.IsPaper,
                ApiKey = request.ApiKey.Trim(),
                ApiSecret = request.ApiSecret.Trim(),
                BaseUrl = string.IsNullOrWhiteSpace(request.BaseUrl) ? null : request.BaseUrl.Trim(),
            }.Normalize());
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            // On success the response carries the account id the connected client reports.
            return new AlpacaAccountCheckResponse { Connected = true, IsPaper = request.IsPaper, AccountId = client.AccountId };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new AlpacaAccountCheckResponse { Connected = false, IsPaper = request.IsPaper, Error = ex.Message };
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }
}

/// <summary>A refused Alpaca check request; the route answers 400 with the message.</summary>
public sealed class AlpacaAccountCheckValidationException(string message) : Exception(message);
