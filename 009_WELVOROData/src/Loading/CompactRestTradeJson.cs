/*
 * Turns the raw text of a JSON object into a compact recipe string and rebuilds it again.
 * CreateRecipe walks the top-level properties with a Utf8JsonReader. For each one it writes a
 * single-letter slot code, a null or literal marker, or a length-prefixed copy of the raw key text
 * followed by a column reference or the raw value. Each public Decode overload wraps its own
 * lookup of projected values in a function and passes it to the private Decode, which replays the
 * operations in order. WriteLength and ReadName share the length:text framing.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using App.Text;

namespace WELVORO.Data.Loading;

/// <summary>
/// Bidirectional JSON recipes for <c>_rest_json</c> columns.
///
/// A recipe replaces each known key inside the top object with one
/// character from <c>A..O</c>.  Values equal to a projected column are
/// stored as a reference to that column, and every other token is kept
/// as raw JSON text.  <c>Decode</c> rebuilds the object from the recipe
/// and the projected column values.
/// </summary>
public static class CompactRestTradeJson
{
    /// <summary>Read-time decode recipe for generated views.</summary>
    public const string RecipeColumn = "_rest_json_recipe";

    /// <summary>
    /// Works on the UTF-8 bytes of the element's raw text, so whitespace and escapes in the source
    /// survive through literal and tail segments.
    /// </summary>
    public static string Encode(JsonElement element, IReadOnlyDictionary<string, string> projected) => CreateRecipe(Encoding.UTF8.GetBytes(element.GetRawText()), projected);

    private static string CreateRecipe(
        ReadOnlySpan<byte> raw, IReadOnlyDictionary<string, string> projected)
    {
        var recipe = new StringBuilder(StringTable.GetCachedString566());
        var reader = new Utf8JsonReader(raw, default(JsonReaderOptions));
        // Consumes the opening token so the loop starts at the first property name; the loop ends
        // at the first token that is not a property name.
        reader.Read();
        var start = 0;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName) {
            var name = reader.GetString();
            reader.Read();
            // Skip moves past a whole nested object or array, so BytesConsumed marks the value's
            // end, and start..valueStart covers the separator, quoted name, colon and any
            // whitespace.
            var valueStart = checked((int)reader.TokenStartIndex);
            var kind = reader.TokenType;
            reader.Skip();
            var valueEnd = checked((int)reader.BytesConsumed);
            var key = raw.Slice(start, valueStart - start);
            var value = raw.Slice(valueStart, valueEnd - valueStart);
            var quoted = kind == JsonTokenType.String;
            // For strings the quotes are dropped and the still-escaped bytes are compared with the
            // column text, so a value whose raw escaped form differs is not counted as a match.
            var matches = projected.TryGetValue(name, out var column) &&
                IsAsciiString(quoted ? value[1..^1] : value, column);
            // The short slot form is used only when the key is in exact compact form, such as
            // {"A": first or ,"C": later; any whitespace sends the property to the '+' path, which
            // keeps the key text verbatim.
            if (lookup.TryGetValue(name, out var slot) && IsKey(key, name, start == 0)) {
                if (matches)
                    recipe.Append(quoted ? char.ToLowerInvariant(slot) : slot);
                else if (kind == JsonTokenType.Null)
                    recipe.Append('?').Append(slot);
                else {
                    recipe.Append('!').Append(slot);
                    WriteLength(recipe, Encoding.UTF8.GetString(value));
                }
            } else {
                recipe.Append('+');
                WriteLength(recipe, Encoding.UTF8.GetString(key));
                // '/' and '*' store only the name, to be re-read from the projected column with or
                // without quotes; '=' stores the raw value itself.
                recipe.Append(matches ? quoted ? '/' : '*' : '=');
                WriteLength(recipe, matches ? name : Encoding.UTF8.GetString(value));
            }
            start = valueEnd;
        }
        // An empty object leaves start at 0, so the tail is {} and the recipe ends in ^2:{}, which
        // Decode returns as is.
        if (!raw.Slice(start).SequenceEqual("}"u8)) {
            recipe.Append('^');
            WriteLength(recipe, Encoding.UTF8.GetString(raw.Slice(start)));
        }
        return recipe.ToString();
    }

    /// <summary>Decode against the projected column values keyed by
    /// column name.</summary>
    public static string Decode(string recipe, IReadOnlyDictionary<string, string> projected)
        => Decode(recipe, column =>
        {
            if (projected.TryGetValue(column, out var value)) return value;
            throw Unknown(column);
        });

    public static string Decode(
        string recipe,
        IReadOnlyList<string> columns,
        IReadOnlyList<string> values)
    {
        if (columns.Count != values.Count)
            throw new InvalidDataException("projected JSON value shape does not match column shape.");
        return Decode(recipe, column =>
        {
            // A linear scan; if a column name appears twice, the first entry wins.
            for (var index = 0; index < columns.Count; index++)
                if (columns[index] == column) return values[index];
            throw Unknown(column);
        });
    }

    public static string Decode(
        string recipe,
        IReadOnlyDictionary<string, int> indexes,
        IReadOnlyList<string> values)
    {
        return Decode(recipe, column =>
        {
            // The uint cast rejects negative indexes and indexes past the end in one comparison.
            if (indexes.TryGetValue(column, out var index) &&
                (uint)index < (uint)values.Count)
                return values[index];
            throw Unknown(column);
        });
    }

    /// <summary>
    /// For {"A":5,"x":"hi"} with A projected as 5, Encode writes A then +5:,"x":=4:"hi" after the
    /// header; replaying gives {"A": and 5, then ,"x": and "hi", and the closing brace is added at
    /// the end.
    /// </summary>
    private static string Decode(string recipe, Func<string, string> projected)
    {
        // Operations start at offset 1, after the leading '1'.
        if (string.IsNullOrEmpty(recipe) || recipe[0] != '1')
            throw new InvalidDataException(StringTable.GetCachedString568());
        var build = new StringBuilder();
        var offset = 1;
        while (offset < recipe.Length) {
            var operation = recipe[offset++];
            if (operation == '!' || operation == '?') {
                if (offset == recipe.Length) throw Invalid();
                Append(build, Canonical(recipe[offset++]));
                if (operation == '?')
                    build.Append(StringTable.GetCachedString569());
                else
                    build.Append(ReadName(recipe, ref offset));
            } else if (operation == '+') {
                build.Append(ReadName(recipe, ref offset));
                if (offset == recipe.Length) throw Invalid();
                var binding = recipe[offset++];
                var name = ReadName(recipe, ref offset);
                if (binding == '*')
                    build.Append(projected(name.ToString()));
                else if (binding == '/')
                    build.Append('"').Append(projected(name.ToString())).Append('"');
                else if (binding == '=')
                    build.Append(name);
                else throw Invalid();
            } else if (operation == '^') {
                // The raw tail already carries the closing brace.
                build.Append(ReadName(recipe, ref offset));
                if (offset != recipe.Length) throw Invalid();
                return build.ToString();
            } else {
                // Any other operation is a slot code: lowercase marks a string column and gets
                // quotes; anything outside A..O after uppercasing makes Canonical throw.
                var quoted = operation >= 'a' && operation <= 'z';
                var column = Canonical(quoted ? char.ToUpperInvariant(operation) : operation);
                Append(build, column);
                if (quoted) build.Append('"');
                build.Append(projected(column));
                if (quoted) build.Append('"');
            }
        }
        // A recipe with no operations is rejected, since it would decode to a lone closing brace.
        if (build.Length == 0) throw Invalid();
        return build.Append('}').ToString();
    }

    private static bool IsKey(
        ReadOnlySpan<byte> raw, string name, bool empty)
    {
        // Four extra bytes: the leading brace or comma, two quotes and the colon.
        if (raw.Length != name.Length + 4) return false;
        return raw[0] == (empty ? '{' : ',') &&
            raw[1] == '"' &&
            raw[raw.Length - 2] == '"' &&
            raw[raw.Length - 1] == ':' &&
            IsAsciiString(raw[2..^2], name);
    }

    /// <summary>
    /// Compares byte by byte while bytes are ASCII, where one byte equals one char; on the first
    /// non-ASCII byte it decodes the whole span instead. With unequal lengths an all-ASCII span
    /// cannot match.
    /// </summary>
    private static bool IsAsciiString(ReadOnlySpan<byte> raw, string value)
    {
        if (raw.Length != value.Length) {
            for (var index = 0; index < raw.Length; index++)
                if (raw[index] >= 128) return Encoding.UTF8.GetString(raw) == value;
            return false;
        }
        for (var index = 0; index < raw.Length; index++) {
            if (raw[index] >= 128) return Encoding.UTF8.GetString(raw) == value;
            if (raw[index] != value[index]) return false;
        }
        return true;
    }

    private static void Append(StringBuilder builder, string value)
    {
        // The first field opens the object, so nothing may be in the builder before the first
        // field is written.
        builder.Append(builder.Length == 0 ? '{' : ',')
            .Append('"').Append(value).Append("\":");
    }

    private static readonly string[] codes = [
        "A", "B", "C", "D", "E", "F", "G", "H",
        "I", "J", "K", "L", "M", "N", "O"];

    /// <summary>
    /// Maps each code string to its letter, so lookup and Canonical are inverses: "C" becomes 'C'
    /// and back.
    /// </summary>
    private static readonly FrozenDictionary<string, char> lookup =
        codes.Select((value, index) => (value, index))
            .ToFrozenDictionary(
                field => field.value,
                field => (char)('A' + field.index),
                StringComparer.Ordinal);

    private static string Canonical(char value)
    {
        // Subtracting 'A' and casting to uint turns characters below 'A' into large values, so one
        // comparison enforces the A..O range.
        if ((uint)(value - 'A') >= (uint)codes.Length)
            throw Invalid();
        return codes[value - 'A'];
    }

    /// <summary>
    /// Writes length:text, for example 2:ab; the length counts UTF-16 chars, matching how ReadName
    /// slices the string.
    /// </summary>
    private static void WriteLength(StringBuilder builder, string value)
        => builder.Append(value.Length.ToString(CultureInfo.InvariantCulture))
            .Append(':').Append(value);

    /// <summary>
    /// With offset on the first digit of 3:abc, separator is 1 and length 3; it returns abc and
    /// moves offset five places on. NumberStyles.None rejects signs and spaces, and a length
    /// running past the end throws.
    /// </summary>
    private static ReadOnlySpan<char> ReadName(string recipe, ref int offset)
    {
        var separator = recipe.AsSpan(offset).IndexOf(':');
        var literal = offset;
        if (separator <= 0 || !int.TryParse(
            recipe.AsSpan(offset, separator),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var length) || length > recipe.Length - literal - separator - 1)
            throw Invalid();
        offset = literal + separator + 1 + length;
        return recipe.AsSpan(literal + separator + 1, length);
    }

    private static InvalidDataException Invalid() =>
        new("invalid _rest_json recipe.");

    private static InvalidDataException Unknown(string column) =>
        new($"canonical _rest_json recipe references unknown column '{column}'.");
}
