/*
 * Removes channels from the client's tracked set, sending a request for the ones still subscribed
 * while the socket is open, and reads incoming messages until HandleMessage accepts one.
 * Unsubscribing holds the gate semaphore, and the send is bounded by the caller's token, shutdown
 * and CloseTimeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Massive;

public sealed partial class MassiveWebSocketClient : IDisposable
{
	public async Task UnsubscribeAsync(IEnumerable<string> symbols, CancellationToken cancellationToken = default)
	{
		ObjectDisposedException.ThrowIf(disposeRequested, this);
		string[] channels = NormalizeChannels(symbols);
		if (channels.Length == 0)
		{
			return;
		}
		await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Checked again because dispose may be requested while waiting for the gate.
			ObjectDisposedException.ThrowIf(disposeRequested, this);
			if (this.socket.State == WebSocketState.Open)
			{
				HashSet<string> subscribed = new HashSet<string>(this.GetChannelKeys(), StringComparer.Ordinal);
				// Only tracked channels are sent: requesting A and B when only A is subscribed
				// sends "A".
				string[] array = channels.Where(new Func<string, bool>(subscribed.Contains)).ToArray<string>();
				if (array.Length != 0)
				{
					using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.shutdownSource.Token))
					{
						timeout.CancelAfter(MassiveWebSocketClient.CloseTimeout);
						await this.SendActionAsync(Resources.Messages.Rk(), string.Join(',', array), timeout.Token).ConfigureAwait(false);
					}
				}
			}
			// Removal runs even when the socket is closed or nothing was sent.
			this.RemoveChannels(channels);
		}
		finally
		{
			this.gate.Release();
		}
	}

	private async Task RunReceiveLoopAsync(CancellationToken cancellationToken)
	{
		// At most eight messages are read; a null read or eight unaccepted messages throw.
		for (int attempt = 0; attempt < 8; attempt++)
		{
			MassiveWebSocketClient.ReceivedMessage? next = await this.ReceiveMessageAsync(cancellationToken).ConfigureAwait(false);
			if (!next.HasValue)
			{
				throw new InvalidDataException(Resources.Messages.RT());
			}
			MassiveWebSocketClient.ReceivedMessage message = next.GetValueOrDefault();
			using JsonDocument document = JsonDocument.Parse(message.Payload);
			if (this.HandleMessage(document.RootElement))
			{
				return;
			}
		}
		throw new InvalidDataException(Resources.Messages.Rt());
	}
}
