using System.Globalization;
using System.Text;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class AlgorithmOutputStore
{
    private readonly object gate = new();
    private readonly Queue<AlgorithmOutputEntry> buffer = new();
    /// <summary>New for every store, so a client can tell a restarted history from the one it paged.</summary>
    private readonly string storeId = Guid.NewGuid().ToString("N");

    /// <summary>Characters an entry holds, counted against the retained-character bound.</summary>
    private static int Estimate(AlgorithmOutputEntry entry) =>
        entry.Message.Length + entry.Level.Length + (entry.Source?.Length ?? 0) + entry.JobId.Length;

    /// <summary>The entries as plain log lines: time, level, source and message.</summary>
    public static string ToLog(IEnumerable<AlgorithmOutputEntry> entries)
    {
        var log = new StringBuilder();
        foreach (var entry in entries)
        {
            log.Append((entry.BarTimeUtc ?? entry.TimestampUtc).ToString("O", CultureInfo.InvariantCulture))
                .Append(' ').Append(entry.Level);
            if (!string.IsNullOrEmpty(entry.Source))
                log.Append(" [").Append(entry.Source).Append(']');
            log.Append(' ').Append(entry.Message).Append('\n');
        }

        return log.ToString();
    }
}
