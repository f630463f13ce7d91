namespace WELVORO.Api.Services.DevicePush;

using System.Text.Json;

/// <summary>The last-known content state of an installation's Live Activity.
/// `Terse` is the device's own pre-serialized content state JSON.</summary>
public sealed record LiveActivityState(
    string Terse, bool Valid, string Market, string Symbol, string AccountId);
