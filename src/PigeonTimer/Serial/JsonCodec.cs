/*
 * Converts between JSON text and plain .NET values. parseObject parses a document and walks it
 * recursively through toValue, which maps objects to Dictionary<string, object>, arrays to
 * List<object>, and strings, numbers and booleans to their own values, with anything else becoming
 * null. createObject serializes a dictionary back to compact JSON with System.Text.Json defaults.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace PigeonTimer.Serial
{
    /// <summary>
    /// Turns the clock's JSON replies into dictionaries, lists and plain values, and requests into
    /// compact JSON.
    /// </summary>
    internal static class JsonCodec
    {
        public static object parseObject(string json)
        {
            // The document is disposed on return, so toValue must copy every value out rather than
            // keep any JsonElement.
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                return toValue(document.RootElement);
            }
        }

        public static string createObject(Dictionary<string, object> values)
        {
            return JsonSerializer.Serialize(values);
        }

        private static object toValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, object> values = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // If a property name repeats, the last value wins, because the indexer
                        // overwrites the earlier entry.
                        values[property.Name] = toValue(property.Value);
                    }
                    return values;
                case JsonValueKind.Array:
                    List<object> items = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        items.Add(toValue(item));
                    }
                    return items;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long number;
                    // Whole numbers that fit a long come back as long, so 2026 gives 2026L, while
                    // 24.15 falls back to double.
                    if (element.TryGetInt64(out number))
                        return number;
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                // JSON null ends up here and gives null.
                default:
                    return null;
            }
        }
    }
}
