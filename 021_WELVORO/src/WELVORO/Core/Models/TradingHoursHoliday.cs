#nullable disable
namespace WELVORO.Core.Models {
  /// <summary>Date-specific override of the weekly trading intervals for a single calendar date.</summary>
  public sealed record TradingHoursHoliday {
    /// <summary>Calendar date this record applies to.</summary>
    public System.DateTime Date { get; init; } = default;

    /// <summary>Optional start of the interval for this date, in seconds since midnight on <see cref="Date"/>.</summary>
    public System.Nullable<int> StartSecond { get; init; } = default;

    /// <summary>Optional end of the interval for this date, in seconds since midnight on <see cref="Date"/>.</summary>
    public System.Nullable<int> EndSecond { get; init; } = default;

    /// <summary>Timezone identifier the specified times are expressed in.</summary>
    public string TimeZone { get; init; }

    /// <summary>Free-form note or event description.</summary>
    public string Note { get; init; }
  }
}
