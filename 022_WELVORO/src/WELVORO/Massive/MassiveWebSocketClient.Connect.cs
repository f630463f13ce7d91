/*
 * Connects the client to one feed path and subscribes channels, serialized by a gate. The first
 * call reads an initial batch before starting the background task, and later calls for the same
 * feed only send the new channels. A failed start rolls back the socket, feed and channels.
 * Helpers flatten JSON event payloads and wait for a pending request, with a timeout.
 */
using System.Text.Json;

namespace WELVORO.Massive;

public sealed partial class MassiveWebSocketClient : IDisposable
{
    public async Task ConnectAsync(string path, IEnumerable<string> symbols, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(this.disposeRequested, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(path, Resources.Messages.RD());
        // Surrounding whitespace and slashes are stripped, so " /stocks/ " becomes "stocks", and
        // "/" becomes empty and is rejected.
        string currentSymbol = path.Trim().Trim('/');
        if (currentSymbol.Length == 0)
        {
            throw new ArgumentException(Resources.Messages.Rd(), Resources.Messages.RD());
        }
        string[] channels = NormalizeChannels(symbols);
        // Non-empty channel lists need a BackfillRequested handler before any connection work
        // starts.
        if (channels.Length != 0 && this.BackfillRequested == null)
        {
            throw new InvalidOperationException(Resources.Messages.RE());
        }
        await this.gate.WaitAsync(token).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            // Checked again because Dispose may have run while this call waited on the gate.
            ObjectDisposedException.ThrowIf(this.disposeRequested, this);
            // A running client serves one feed only; the path is matched case-insensitively.
            if (this.receiveTask != null && !string.Equals(this.activeFeed, currentSymbol, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(Resources.Messages.Re() + this.activeFeed + Resources.Messages.RF() + currentSymbol + Resources.Messages.ah());
            }
            if (this.receiveTask != null)
            {
                await this.SendChannelsAsync(channels, token).ConfigureAwait(continueOnCapturedContext: false);
                return;
            }
            this.activeFeed = currentSymbol;
            this.RegisterChannels(channels);
            try
            {
                List<JsonElement> batch = await this.ReceiveBatchAsync(token).ConfigureAwait(continueOnCapturedContext: false);
                BatchSendContext context = new BatchSendContext();
                context.Client = this;
                context.Batch = batch;
                this.isReady = true;
                this.receiveTask = Task.Run(context.SendBatchAsync, this.shutdownSource.Token);
            }
            catch
            {
                // Rollback swaps in a fresh socket, clears the feed and unregisters these channels
                // so a retry starts clean, then rethrows.
                this.CloseSocket();
                this.socket = this.CreateSocket();
                this.activeFeed = null;
                this.RemoveChannels(channels);
                throw;
            }
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>
    /// An array yields each element in order, and any other value yields itself once.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateEvents(JsonElement source)
    {
        if (source.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in source.EnumerateArray())
            {
                yield return item;
            }
            yield break;
        }
        yield return source;
    }

    private async Task RestoreSessionAsync(PendingRequest pending, CancellationToken token)
    {
        using CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(token, this.shutdownSource.Token);
        // The wait ends on caller cancellation, client shutdown, or CloseTimeout, whichever comes
        // first.
        linkedSource.CancelAfter(CloseTimeout);
        try
        {
            await pending.Completion.Task.WaitAsync(linkedSource.Token).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (MassiveWebSocketSubscriptionRejectedException)
        {
        }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested && !this.shutdownSource.IsCancellationRequested)
        {
            // Only the timeout case reaches here; the socket is aborted before the
            // TimeoutException.
            this.socket.Abort();
            throw new TimeoutException(Resources.Messages.Rf(), ex);
        }
        // Clears activeSession only if it still holds this request, so a newer session stays in
        // place.
        Interlocked.CompareExchange(ref this.activeSession, null, pending);
    }
}
