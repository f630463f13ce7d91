/*
 * Wraps a trade as an engine event that marks either its entry or its exit, stamped with the
 * matching trade time. The constructor picks the timestamp and passes it to the EngineEvent base.
 * IsFuturesRoll can only be set by an initializer and is left out of Deconstruct.
 */
namespace WELVORO.Core.Events;

using System.Text;
using WELVORO.Core.Models;

public sealed record TradeEvent : EngineEvent
{
    /// <summary>A trade event without an entry flag is an exit.</summary>
    public TradeEvent(Trade Trade, bool IsEntry = false, BrokerExecutionIdentity? BrokerExecution = null)
        : base(IsEntry ? Trade.EntryTime : Trade.ExitTime ?? Trade.EntryTime)
    {
        // The base time above is EntryTime for an entry. For an exit it is ExitTime, or EntryTime
        // when ExitTime is null, because ?? binds before ?:.
        this.Trade = Trade;
        this.IsEntry = IsEntry;
        this.BrokerExecution = BrokerExecution;
    }

    public Trade Trade { get; init; }

    /// <summary>
    /// Indicates if Trade entrance or exit, in order to help Reporting and Logging.
    /// </summary>
    public bool IsEntry { get; init; }
    public BrokerExecutionIdentity BrokerExecution { get; init; }

    /// <summary>
    /// Derived from IsEntry, so exactly one of IsEntry and IsExit is true.
    /// </summary>
    public bool IsExit => !IsEntry;
    public bool IsFuturesRoll { get; init; }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("TradeEvent { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // Base members are written first, and the comma separator is added only when the base
        // reports that it printed something.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Trade = ");
        builder.Append((object?)Trade);
        builder.Append(", IsEntry = ");
        builder.Append(IsEntry.ToString());
        builder.Append(", BrokerExecution = ");
        builder.Append((object?)BrokerExecution);
        builder.Append(", IsExit = ");
        builder.Append(IsExit.ToString());
        builder.Append(", IsFuturesRoll = ");
        builder.Append(IsFuturesRoll.ToString());
        return true;
    }

    public void Deconstruct(out Trade Trade, out bool IsEntry, out BrokerExecutionIdentity BrokerExecution)
    {
        Trade = this.Trade;
        IsEntry = this.IsEntry;
        BrokerExecution = this.BrokerExecution;
    }
}
