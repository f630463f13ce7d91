namespace WELVORO.Api.Models;

/// <summary>
/// One instrument that a live session declares beside its main symbol.
/// </summary>
public sealed class LiveSessionInstrumentRequest
{
    public string Id { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}
