/*
 * Envelope for native boundary traffic. A request carries a command and a request id. A response
 * carries an id, a success flag, an optional error, and hello or health payloads, each of which
 * may be null.
 */
namespace WELVORO.Execution;

public sealed class NativeBoundaryRequest
{
    public string Command { get; set; } = string.Empty;

    public string RequestId { get; set; } = string.Empty;

    public string? ClientName { get; set; }
}

public sealed class NativeBoundaryResponse
{
    public string RequestId { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? Error { get; set; }

    public NativeBoundaryHelloPayload? Hello { get; set; }

    public NativeBoundaryHealthSnapshot? Health { get; set; }
}
