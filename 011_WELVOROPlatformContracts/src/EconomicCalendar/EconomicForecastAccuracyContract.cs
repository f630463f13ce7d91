/*
 * Holds forecast accuracy over SampleSize samples; the error and direction figures are nullable,
 * so each can be absent.
 */
namespace WELVORO.Platform.Contracts.EconomicCalendar;

public sealed class EconomicForecastAccuracyContract
{
    public required int SampleSize { get; init; }
    public double? MeanNormalizedAbsoluteError { get; init; }
    public double? MedianNormalizedAbsoluteError { get; init; }
    public double? DirectionAccuracy { get; init; }
}
