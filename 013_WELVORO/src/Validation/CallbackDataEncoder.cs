namespace Validation;

/// <summary>
/// The data a chat button carries back when pressed. It is the reply's exact code, so a pressed
/// button arrives as the same text a typed reply carries; the bot clients check its length against
/// their protocol's limit after this.
/// </summary>
internal static class CallbackDataEncoder
{
    internal static string Encode(string exactCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exactCode);
        return exactCode;
    }
}
