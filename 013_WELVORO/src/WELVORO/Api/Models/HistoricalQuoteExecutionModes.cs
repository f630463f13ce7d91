using Messages = Localization.Messages;

namespace WELVORO.Api.Models;

/// <summary>
/// The modes and policies of a backtest's historical-quote execution. Their names are the ones the
/// request's validation compares against, read from the same message table.
/// </summary>
public static class HistoricalQuoteExecutionModes
{
    public static string Disabled => Messages.DisabledMode();
    public static string ExplicitTicks => Messages.ExplicitTicksMode();

    /// <summary>An unset mode reads as Disabled; a known mode in any letter case reads as itself.</summary>
    public static string Normalize(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            return Disabled;
        }

        mode = mode.Trim();
        foreach (var known in new[] { Disabled, Messages.QuotesMode(), ExplicitTicks })
        {
            if (string.Equals(mode, known, StringComparison.OrdinalIgnoreCase))
            {
                return known;
            }
        }

        return mode;
    }
}

public static class HistoricalQuoteSymbolMappingModes
{
    public static string LocalSymbol => Messages.RequiredSymbolMapping();
}

public static class MissingHistoricalQuotePolicies
{
    public static string Reject => Messages.StrictMissingQuotePolicy();
}

public static class InvalidHistoricalQuotePolicies
{
    public static string Reject => Messages.RequiredInvalidQuotePolicy();
}
