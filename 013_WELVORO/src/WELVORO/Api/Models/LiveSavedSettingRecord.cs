namespace WELVORO.Api.Models;

/// <summary>
/// A saved live setting: one session or a portfolio, under a name.
/// </summary>
public sealed class LiveSavedSettingRecord
{
    public string Id { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
    public LiveSessionStartRequest? Session { get; init; }
    public LivePortfolioStartRequest? Portfolio { get; init; }
    public List<LiveSavedSettingRecord> Children { get; init; } = [];
}
