namespace WELVORO.Core.Models {
  /// <summary>A single trading window, expressed in seconds.</summary>
  public sealed record TradingHoursInterval {
    /// <summary>Start of the trading window in seconds.</summary>
    public int StartSecond { get; init; } = default;

    /// <summary>End of the trading window in seconds.</summary>
    public int EndSecond { get; init; } = default;
  }
}
