/*
 * Exchanges newline-terminated JSON messages over a server-side named pipe: a request is written,
 * then one line is read back as the response. IOExceptions not caused by cancellation are
 * swallowed on write and become a null result on read.
 */
using System.IO.Pipes;
using System.Text;

namespace WELVORO.Execution;

public static class NamedPipeWorkerConnection
{
	public static async Task WriteRequestAsync<TRequest>(
		TRequest request,
		NamedPipeServerStream serverStream,
		CancellationToken cancellationToken)
	{
		// The trailing newline ends the message so the peer can read it line by line.
		var bytes = Encoding.UTF8.GetBytes(NativeBoundaryJsonSerializer.Serialize(request) + "\n");
		try
		{
			await serverStream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
		}
		catch (IOException) when (!cancellationToken.IsCancellationRequested)
		{
		}
	}

	public static async Task<T?> ReadResponseAsync<T>(
		NamedPipeServerStream serverStream,
		CancellationToken cancellationToken)
		where T : class
	{
		// leaveOpen keeps the pipe usable after this reader is disposed.
		using var reader = new StreamReader(serverStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
		string? line;
		try
		{
			line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (IOException) when (!cancellationToken.IsCancellationRequested)
		{
			// A broken pipe counts as no response; if cancellation was requested, the IOException
			// propagates instead.
			return null;
		}

		if (string.IsNullOrWhiteSpace(line))
			return null;

		return NativeBoundaryJsonSerializer.Deserialize<T>(line);
	}
}
