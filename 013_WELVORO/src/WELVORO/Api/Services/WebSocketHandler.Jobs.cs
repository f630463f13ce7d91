using System.Collections.Concurrent;

namespace WELVORO.Api.Services;

public sealed partial class WebSocketHandler
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<byte[]>> _jobBuffers = new(StringComparer.Ordinal);

    /// <summary>Opens the message buffer of a job (once; a second call keeps the first buffer).</summary>
    public void InitializeJobBuffer(string jobId) => _jobBuffers.TryAdd(jobId, new ConcurrentQueue<byte[]>());
}
