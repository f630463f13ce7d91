namespace WELVORO.Engine.Portfolio;

public sealed partial class MarketSchedule
{
    /// <summary>The weekly trading intervals of a ticker, in seconds of the week in its zone; empty when none covers it.</summary>
    public IReadOnlyList<(int StartSecond, int EndSecond)> GetWeeklyIntervals(string providerTicker)
        => TryGetSchedule(providerTicker, out ProviderSchedule? schedule) ? schedule!.WeeklyIntervals : [];
}
