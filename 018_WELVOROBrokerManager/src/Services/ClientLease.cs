using System;
using System.Threading;
using WELVORO.Alpaca;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Keeps an upstream owner alive across the close-then-connect handoff while
/// still letting a replacement explicitly dispose its predecessor.
/// </summary>
internal sealed class ClientLease : IDisposable
{
    private readonly AlpacaClient client;
    private readonly Action releaseLease;
    private int useCount;
    private int disposed;

    public ClientLease(AlpacaClient client, Action releaseLease)
    {
        this.client = client;
        this.releaseLease = releaseLease;
    }

    public AlpacaClient Client => client;

    public void Retain()
    {
        // checked makes the count throw OverflowException instead of wrapping to a negative value.
        this.useCount = checked(this.useCount + 1);
    }

    public int Release()
    {
        return --this.useCount;
    }

    public int GetReferenceCount() => this.useCount;

    public void NotifyReleased()
    {
        releaseLease();
    }

    public void Dispose()
    {
        // Only the first Dispose call disposes the client; later calls from any thread do nothing,
        // so the shared client closes once.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            client.Dispose();
        }
    }
}
