/*
 * Talks to a remote worker over the shared _http client. PingAsync turns every failure into a
 * (false, message) result instead of throwing. ExecuteLiveBrokerActionAsync posts a broker action
 * and turns a structured error body into LiveFleetRequestException. CopyStreamAsync copies one
 * stream into another and reports a stalled transfer as IOException.
 */
using System.Buffers;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient : IDisposable
{
    public async Task<(bool Healthy, string? ErrorMessage)> PingAsync(CancellationToken cancellationToken)
    {
        try
        {
            var response = await _http.GetAsync("health", cancellationToken);
            return response.IsSuccessStatusCode
                ? (true, null)
                : (false, $"Remote worker returned HTTP {response.StatusCode}");
        }
        catch (HttpRequestException exception)
        {
            return (false, "Remote worker is offline or unreachable: " + exception.Message);
        }
        catch (TaskCanceledException)
        {
            return (false, "Remote worker did not respond before the ping timeout.");
        }
        catch (Exception exception)
        {
            return (false, "Remote worker ping failed unexpectedly: " + exception.Message);
        }
    }

    public async Task<LiveBrokerAccountActionResponse?> ExecuteLiveBrokerActionAsync(
        string action,
        LiveBrokerAccountActionRequest request,
        CancellationToken cancellationToken)
    {
        // Escaping keeps the action inside one path segment, so "a/b" is sent as "a%2Fb".
        using var response = await _http.PostAsJsonAsync(
            "internal/v1/brokers/live/" + Uri.EscapeDataString(action),
            request,
            WriteJsonOptions,
            cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<LiveBrokerAccountActionResponse>(
                ReadJsonOptions,
                cancellationToken);
        }

        // Non-success codes under 400 skip the error-body read, and EnsureSuccessStatusCode then
        // throws the generic HttpRequestException.
        if ((int)response.StatusCode >= 400)
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(ReadJsonOptions, cancellationToken);
            // Both fields must be non-blank for the typed exception; otherwise
            // EnsureSuccessStatusCode throws instead.
            if (!string.IsNullOrWhiteSpace(error?.ErrorCode) && !string.IsNullOrWhiteSpace(error.Error))
            {
                throw new LiveFleetRequestException((int)response.StatusCode, error.ErrorCode, error.Error);
            }
        }

        response.EnsureSuccessStatusCode();
        return null;
    }

    private async Task CopyStreamAsync(
        Stream source,
        Stream destination,
        string operation,
        CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The pool may hand back a larger array, and reads use its full length; finally always
        // returns it.
        var buffer = ArrayPool<byte>.Shared.Rent(131072);
        try
        {
            // The filter wraps cancellation only when the idle timer fired and the caller's token
            // did not, so caller cancellation still surfaces as OperationCanceledException.
            try
            {
                timeoutSource.CancelAfter(_streamIdleTimeout);
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), timeoutSource.Token).ConfigureAwait(false)) != 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), timeoutSource.Token).ConfigureAwait(false);
                    // Rearming after each write measures idle time, not total time. With a
                    // 30-second timeout, a transfer can run for minutes as long as each read and
                    // write finishes within 30 seconds.
                    timeoutSource.CancelAfter(_streamIdleTimeout);
                }

                timeoutSource.CancelAfter(_streamIdleTimeout);
                await destination.FlushAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested && timeoutSource.IsCancellationRequested)
            {
                throw new IOException(
                    $"Remote worker stream '{operation}' from worker '{configuration.Name}' made no progress for {_streamIdleTimeout.TotalSeconds:0} seconds.",
                    exception);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
