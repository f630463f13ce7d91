namespace WELVORO.Api.Models;

/// <summary>A UI command sent to the connected terminals over the WebSocket.</summary>
public sealed record UiCommandWsMessage;

/// <summary>Whether a UI command reached a terminal.</summary>
public sealed record UiCommandDelivery;
