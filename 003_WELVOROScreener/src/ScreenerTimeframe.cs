/*
 * Maps loose timeframe text to a Timeframe, falling back to Minute when the text is blank or
 * unparseable. Trimmed, lower-cased aliases are matched first. Anything else goes to the model's
 * own parser.
 */
using App.Text;
using Timeframe = WELVORO.Core.Models.Timeframe;

namespace WELVORO.Screener;

public static class ScreenerTimeframe
{
    public static Timeframe Parse(string? value)
    {
        // Null, empty or whitespace input defaults to Minute.
        if (string.IsNullOrWhiteSpace(value))
            return Timeframe.Minute;

        var normalized = value.Trim().ToLowerInvariant();
        return normalized switch
        {
            var text when text == StringTable.GetText78() || text == StringTable.GetText75() || text == StringTable.GetText71() =>
                Timeframe.Second,
            var text when text == StringTable.GetText72() || text == StringTable.GetText76() =>
                Timeframe.Minute,
            var text when text == StringTable.GetText69() || text == StringTable.GetText73() =>
                Timeframe.Hour,
            var text when text == StringTable.GetText79() || text == StringTable.GetText77() =>
                Timeframe.Daily,
            var text when text == StringTable.GetText70() || text == StringTable.GetText74() =>
                Timeframe.Weekly,
            var text when text == StringTable.GetText80() || text == StringTable.GetText81() =>
                Timeframe.Monthly,
            var text when text == StringTable.GetText17() =>
                Timeframe.Tick,
            _ =>
                ParseSdkTimeframe(value)
        };
    }

    private static Timeframe ParseSdkTimeframe(string value)
    {
        try
        {
            return Timeframe.Parse(value);
        }
        catch (ArgumentException)
        {
            return Timeframe.Minute;
        }
    }
}
