using System.Text.Json;
using System.Text.Json.Serialization;

namespace SodApi;

/// <summary>
/// Serializes a <see cref="GameSpan"/> as a bare number of game minutes, reading either that
/// number or its string form. Reusing the value type's members directly keeps the converter
/// number-for-number identical to <see cref="GameSpan.TotalMinutes"/> and
/// <see cref="GameSpan.FromMinutes(long)"/>.
/// </summary>
public sealed class GameSpanJsonConverter : JsonConverter<GameSpan>
{
    public override GameSpan Read(ref Utf8JsonReader reader,
                                  Type typeToConvert,
                                  JsonSerializerOptions options)
    {
        // A fractional or out-of-range number fails TryGetInt64 here and, not being a string, ends
        // in the exception below.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out long wholeMinutes))
            return GameSpan.FromMinutes(wholeMinutes);

        // Also accept the invariant string form, so a value written by another serializer
        // that stringifies integers reads back to the same number of game minutes.
        if (reader.TokenType == JsonTokenType.String &&
            long.TryParse(reader.GetString(), System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out long text))
        {
            return GameSpan.FromMinutes(text);
        }

        // Null, booleans and non-integer text all end here.
        throw new JsonException("Expected a GameSpan: a number of game minutes.");
    }

    public override void Write(Utf8JsonWriter writer, GameSpan value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value.TotalMinutes);
}
