#nullable disable
namespace WELVORO.Core.Models {
  /// <summary>Trading hours schedule made of weekly intervals and date-specific overrides.</summary>
  public sealed record TradingHoursDefinition {
    /// <summary>Unique identifier of this trading hours definition.</summary>
    public required string Id { get; init; }

    /// <summary>Human-readable name for this schedule.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Timezone identifier the intervals and holidays are expressed in.</summary>
    public string TimeZone { get; init; } = 0.ToString();

    /// <summary>Weekly trading intervals.</summary>
    public System.Collections.Generic.IReadOnlyList<TradingHoursInterval> Intervals { get; init; } = System.Array.Empty<TradingHoursInterval>();

    /// <summary>Date-specific overrides of the weekly intervals.</summary>
    public System.Collections.Generic.IReadOnlyList<TradingHoursHoliday> Holidays { get; init; } = System.Array.Empty<TradingHoursHoliday>();
  }
}
