using System.Text.Json;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class TelegramBotClient
{
    /// <summary>A button label cut to the protocol's length, its last kept character replaced by an ellipsis.</summary>
    private static string FitLabel(string label, int maxLength) => NotificationLabels.Fit(label, maxLength);

    /// <summary>An id given as a JSON number or string, as invariant text; false when missing or of another kind.</summary>
    private static bool TryReadId(JsonElement element, string propertyName, out string? value)
    {
        value = null;
        if (!element.TryGetProperty(propertyName, out var property)) return false;
        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var number))
            value = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        else if (property.ValueKind == JsonValueKind.String)
            value = property.GetString();
        return !string.IsNullOrEmpty(value);
    }

    /// <summary>A value that must be a non-empty JSON string.</summary>
    private static bool TryReadString(JsonElement element, string propertyName, out string? value)
    {
        value = element.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
        return !string.IsNullOrEmpty(value);
    }
}

public sealed partial class DiscordBotClient
{
    private static string FitLabel(string label, int maxLength) => NotificationLabels.Fit(label, maxLength);
}

internal static class NotificationLabels
{
    internal static string Fit(string label, int maxLength) =>
        label.Length <= maxLength ? label : label[..(maxLength - 1)] + "…";
}
