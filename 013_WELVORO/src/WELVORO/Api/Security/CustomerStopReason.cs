namespace WELVORO.Api.Security;

/// <summary>Why the customer companion is stopping, noted by whatever asked it to stop (first note wins).</summary>
public static class CustomerStopReason
{
    private static string? reason;

    public static string? Reason => Volatile.Read(ref reason);

    public static void Note(string value) => Interlocked.CompareExchange(ref reason, value, null);
}
