using System.Text.Json;

namespace App.Serialization;
/// <summary>
/// Методы расширения для чтения свойств JsonElement.
/// </summary>
internal static class JsonElementExtensions
{
    /// <summary>
    /// Получает строковое значение указанного свойства из JsonElement.
    /// </summary>
    /// <param name="node">JSON-узел, содержащий свойство</param>
    /// <param name="propertyName">Имя свойства</param>
    /// <param name="fallback">Значение по умолчанию, если свойство не найдено</param>
    /// <returns>Строковое значение свойства или fallback, если свойство отсутствует</returns>
    public static string GetStringProperty(this JsonElement node, string propertyName, string fallback = "")
    {
        // Only a JSON string is read, so a number, null or missing property all give the fallback.
        if (node.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString() ?? fallback;
        }
        return fallback;
    }

    /// <summary>
    /// Возвращает целочисленное значение указанного свойства JSON-элемента или значение по умолчанию, если свойство отсутствует или не является числом.
    /// </summary>
    /// <param name="node">JSON-элемент, содержащий свойство</param>
    /// <param name="propertyName">Имя свойства</param>
    /// <param name="fallback">Значение по умолчанию, если свойство не найдено или не является числом</param>
    /// <returns>Целочисленное значение свойства или fallback, если свойство отсутствует</returns>
    public static long GetInt64Property(this JsonElement node, string propertyName, long fallback = 0L)
    {
        // A number with a fraction, such as 1.5, or one outside the long range makes TryGetInt64
        // return false, so the fallback is used.
        if (node.TryGetProperty(propertyName, out var value) && value.TryGetInt64(out var result))
        {
            return result;
        }
        return fallback;
    }

    /// <summary>
    /// Возвращает значение свойства как decimal.
    /// </summary>
    public static decimal GetDecimalProperty(this JsonElement node, string propertyName, decimal fallback = 0m)
    {
        // The fallback covers only a missing property. A present value of any kind goes to
        // ParseDecimal, and its exceptions propagate.
        if (!node.TryGetProperty(propertyName, out var value))
        {
            return fallback;
        }
        return ParseDecimal(value);
    }

    /// <summary>
    /// Возвращает логическое значение указанного свойства JSON-объекта или значение по умолчанию, если свойство отсутствует.
    /// </summary>
    /// <param name="node">JSON-узел, содержащий свойство</param>
    /// <param name="propertyName">Имя свойства</param>
    /// <param name="fallback">Значение по умолчанию, возвращаемое при отсутствии свойства</param>
    /// <returns>Логическое значение свойства или значение по умолчанию</returns>
    public static bool GetBooleanProperty(this JsonElement node, string propertyName, bool fallback = false)
    {
        // Only JSON true or false counts, so the string "true" or the number 1 gives the fallback.
        bool found = node.TryGetProperty(propertyName, out var value)
            && (value.ValueKind is JsonValueKind.True or JsonValueKind.False);
        if (!found)
        {
            return fallback;
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// Парсит decimal из JSON-узла. Поддерживает как числовые значения, так и строковые представления.
    /// </summary>
    /// <param name="node">JSON-узел (JsonElement)</param>
    /// <returns>Распарсенное decimal значение</returns>
    public static decimal ParseDecimal(JsonElement node)
    {
        // A JSON number is read directly. Any other non-string kind makes GetDecimal throw.
        if (node.ValueKind != JsonValueKind.String)
        {
            return node.GetDecimal();
        }
        // The invariant culture fixes '.' as the decimal point whatever the thread culture. Float
        // allows a sign and an exponent, so "1e-3" gives 0.001, but a thousands separator such as
        // "1,000" throws FormatException.
        return decimal.Parse(node.GetString(), System.Globalization.NumberStyles.Float, (System.IFormatProvider?)System.Globalization.CultureInfo.InvariantCulture);
    }
}
