/*
 * Reads a JSON value into a list of code strings and tolerates loose input. A null or a non-array
 * value becomes an empty list. Inside an array, strings are kept, numbers are stored as text, and
 * every other element is skipped. Write always emits a plain array of strings, so a round trip
 * turns numeric codes into strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalsaRix.Core;

/// <summary>
/// Allergene/Zusatzstoffe als Code-Liste lesen: Zeichenketten und Zahlen werden übernommen,
/// alles andere wird übersprungen statt die ganze Abfrage scheitern zu lassen.
/// </summary>
public sealed class FlexStringListConverter : JsonConverter<List<string>>
{
    public override List<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var list = new List<string>();
        // A JSON null gives an empty list rather than null, so callers can count and join without
        // checking.
        if (reader.TokenType == JsonTokenType.Null) return list;
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            // Skip leaves the reader on the last token of an object or array, or stays put on a
            // scalar, which is where a converter must stop.
            reader.Skip();
            return list;
        }
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    list.Add(reader.GetString() ?? "");
                    break;
                // Example: 27 becomes "27"; 2.5 fails TryGetInt64 and becomes "2.5", written in
                // invariant format so no comma decimal appears.
                case JsonTokenType.Number:
                    // Ganze Zahlen ohne Nachkommastellen.
                    list.Add(reader.TryGetInt64(out long n) ? n.ToString()
                        : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture));
                    break;
                default:
                    // For a nested array, Skip moves to its end, so its contents never reach this
                    // loop.
                    reader.Skip();                 // Objekte und Sonstiges überspringen
                    break;
            }
        }
        return list;
    }

    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (string s in value) writer.WriteStringValue(s);
        writer.WriteEndArray();
    }
}
