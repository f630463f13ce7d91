using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    /// <summary>
    /// Checks in order that the client is not disposed, that credentials are valid and that the
    /// token is not cancelled, before the client is marked connected. The refresh and run steps
    /// happen only when market-data subscriptions exist; otherwise the method ends after setting
    /// the flag.
    /// </summary>
    private async Task ReconnectMarketDataAsync(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        ValidateCredentials();
        token.ThrowIfCancellationRequested();
        apiConfiguration.ResolveMarketDataWebSocketUrl(null, null, null);
        isConnected = true;
        if (HasMarketDataSubscriptions)
        {
            await RefreshAsync(token).ConfigureAwait(false);
            await RunAsync(token).ConfigureAwait(false);
        }
    }

    private async Task ConnectWithTimeoutAsync(IWebSocketConnection transport, Uri endpoint, string operation, CancellationToken token)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // minReconnectDelay also serves as the connect timeout here. WaitAsync stops waiting
            // when it elapses but leaves ConnectAsync running, so the catch below cancels the
            // linked token to stop it.
            await transport.ConnectAsync(endpoint, linked.Token).WaitAsync(minReconnectDelay, token).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            await linked.CancelAsync().ConfigureAwait(false);
            throw new TimeoutException(
                Resources.Messages.aa() + operation + Resources.Messages.jP()
                + minReconnectDelay.TotalSeconds.ToString(Resources.Messages.jp()) + Resources.Messages.jQ(),
                ex);
        }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
        {
            // A cancellation that did not come from the caller's token is reported as the same
            // timeout. A cancellation requested by the caller passes through unchanged.
            throw new TimeoutException(
                Resources.Messages.aa() + operation + Resources.Messages.jP()
                + minReconnectDelay.TotalSeconds.ToString(Resources.Messages.jp()) + Resources.Messages.jQ(),
                ex);
        }
    }

    private async Task DelayBeforeRetryAsync(string operationName, int attempt, string detail, CancellationToken token)
    {
        // Exponential backoff: attempt 0 waits RetryBaseDelay, attempt 1 waits twice that, and
        // attempt 2 waits four times that.
        TimeSpan delay = TimeSpan.FromMilliseconds(RetryBaseDelay.TotalMilliseconds * (1 << attempt));
        // Logs the attempt as 1-based against a fixed maximum of 3.
        logger?.LogWarning(Resources.Messages.jq(), operationName, detail, (int)delay.TotalMilliseconds, attempt + 1, 3);
        await Task.Delay(delay, token).ConfigureAwait(false);
    }

    private async Task SendCancelRequestAsync(string path, CancellationToken token, ProtectionMode? mode)
    {
        var request = new DeleteOrderRequest { Path = path };
        // The path is checked before any request is started, so a blank path never reaches the
        // broker.
        if (string.IsNullOrWhiteSpace(request.Path))
        {
            throw new ArgumentException(Resources.Messages.jR(), Resources.Messages.jr());
        }

        (long generation, Task<ApiResponse> pending) = BeginRequestWithGeneration(
            request.BuildRequest,
            Resources.Messages.jH(),
            Resources.Messages.jh(),
            token,
            mode,
            null);
        // The generation captured when the request began is used by each EnsureAccountRunning
        // check below.
        ApiResponse response = await pending.ConfigureAwait(false);

        // Timeouts and server errors are checked first. They are logged and thrown as an
        // AlpacaApiException built with the flag true.
        if (IsTimeoutOrServerError(response.StatusCode))
        {
            EnsureAccountRunning(generation, Resources.Messages.jh());
            string message = $"{Resources.Messages.jS()}{(int)response.StatusCode}{Resources.Messages.js()}";
            LogFailure(Resources.Messages.jH(), message, null);
            throw new AlpacaApiException(message, response.StatusCode, true);
        }

        // NoContent is accepted alongside any response that reports success.
        if (response.IsSuccess || response.StatusCode == HttpStatusCode.NoContent)
        {
            EnsureAccountRunning(generation, Resources.Messages.jh());
            return;
        }

        // Any other status becomes an exception marked as rejected or as not sent, depending on
        // its status class. The order error is raised before the exception is thrown.
        AlpacaApiException exception = BuildApiException(response.Payload, response.StatusCode);
        if (LiveBrokerExceptionData.IsRefusalStatus((int)response.StatusCode))
        {
            LiveBrokerExceptionData.MarkSubmissionRejected(exception);
        }
        else if (LiveBrokerExceptionData.IsNotSentStatus((int)response.StatusCode))
        {
            LiveBrokerExceptionData.MarkSubmissionNotSent(exception);
        }

        RaiseOrderError(Resources.Messages.jT(), exception.Message);
        throw exception;
    }
}
