namespace WELVORO.Massive;

/// <summary>
/// Column names of the quote flat files; a column carries the name of the matching field of a
/// REST quote.
/// </summary>
internal static class MassiveArchiveSchema
{
    internal static string Ticker => Resources.Messages.Bw();
    internal static string Timestamp => Resources.Messages.bx();
    internal static string ParticipantTimestamp => Resources.Messages.bY();
    internal static string SequenceNumber => Resources.Messages.CE();
    internal static string Bid => Resources.Messages.dp();
    internal static string BidSize => Resources.Messages.dQ();
    internal static string BidExchange => Resources.Messages.dr();
    internal static string Ask => Resources.Messages.dq();
    internal static string AskSize => Resources.Messages.dR();
    internal static string AskExchange => Resources.Messages.dS();
    internal static string Tape => Resources.Messages.ds();
    internal static string Conditions => Resources.Messages.Cc();
    internal static string Indicators => Resources.Messages.dT();
}
