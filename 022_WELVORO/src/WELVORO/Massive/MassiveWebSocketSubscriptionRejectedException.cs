namespace WELVORO.Massive;

/// <summary>Raised when the Massive stream refuses a sign-in or a subscription.</summary>
public sealed class MassiveWebSocketSubscriptionRejectedException(string message) : Exception(message);
