namespace WELVORO.Api.Models;

/// <summary>A live session's settings to save under a name.</summary>
public sealed class LiveSaveSessionSettingRequest
{
    public string? Name { get; set; }
    public LiveSessionStartRequest Session { get; set; } = new();
}

/// <summary>A live portfolio's settings to save under a name.</summary>
public sealed class LiveSavePortfolioSettingRequest
{
    public string? Name { get; set; }
    public LivePortfolioStartRequest Portfolio { get; set; } = new();
}
