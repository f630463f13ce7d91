namespace WELVORO.Data.OrderFlow;

/// <summary>Maps UTC instants to a broker-authored trading date and bounded session.</summary>
public interface IOrderFlowSessionCalendar
{
    /// <summary>Resolves which trading date contains a UTC instant.</summary>
    /// <param name="utc">UTC instant.</param>
    /// <returns>Trading date containing that instant.</returns>
    DateOnly TradingDate(DateTime utc);

    /// <summary>Returns the first UTC instant of the calendar session.</summary>
    /// <param name="tradingDate">Trading date.</param>
    /// <returns>Inclusive UTC session start.</returns>
    DateTime SessionStartUtc(DateOnly tradingDate);

    /// <summary>Returns the first UTC instant after the calendar session.</summary>
    /// <param name="tradingDate">Trading date.</param>
    /// <returns>Exclusive UTC session end.</returns>
    DateTime SessionEndUtc(DateOnly tradingDate);

    /// <summary>Returns the broker's regular maintenance/open period when one is required.</summary>
    /// <param name="tradingDate">Trading date.</param>
    /// <returns>Regular open window, or <see langword="null"/> when no separate window exists.</returns>
    (DateTime Start, DateTime End)? RegularHoursUtc(DateOnly tradingDate);
}
