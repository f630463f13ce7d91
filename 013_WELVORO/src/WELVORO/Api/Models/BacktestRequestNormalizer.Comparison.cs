namespace WELVORO.Api.Models;

public static partial class BacktestRequestNormalizer
{
    /// <summary>
    /// Two instrument lists carry the same margin schedules: the same instruments in the same
    /// order, each on the same schedule with the same initial margin per contract.
    /// </summary>
    public static bool AreMarginSchedulesEqual(IReadOnlyList<BacktestInstrumentRequest>? left, IReadOnlyList<BacktestInstrumentRequest>? right)
    {
        left ??= [];
        right ??= [];
        return left.Count == right.Count
            && left.Zip(right).All(static pair =>
                string.Equals(pair.First.Id, pair.Second.Id, StringComparison.Ordinal)
                && string.Equals(pair.First.MarginScheduleId, pair.Second.MarginScheduleId, StringComparison.Ordinal)
                && pair.First.InitialMarginPerContract == pair.Second.InitialMarginPerContract);
    }

    /// <summary>Two margin schedule lists are the same: the same schedules in the same order, field by field.</summary>
    public static bool AreMarginSchedulesEqual(IReadOnlyList<BacktestMarginScheduleRequest>? left, IReadOnlyList<BacktestMarginScheduleRequest>? right) =>
        System.Text.Json.JsonSerializer.Serialize(left ?? []) == System.Text.Json.JsonSerializer.Serialize(right ?? []);
}
