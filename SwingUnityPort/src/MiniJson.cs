/*
 * Turns JSON text into nested plain collections. Parse opens a JsonDocument and passes its root to
 * the recursive Plain, which copies every value out. The document is disposed only after that copy
 * is finished, so the returned tree holds no reference to it.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Swing.UnityPort
{
    /// <summary>
    /// Reads JSON text (through System.Text.Json) into plain values: objects become
    /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers double, and
    /// true/false/null bool or null.
    /// </summary>
    public static class MiniJson
    {
        public static object Parse(string json)
        {
            if (json == null) return null;
            // Plain must run inside the using block, because a JsonElement can be read only while
            // its document is alive. Text that is not valid JSON throws a JsonException here.
            using (JsonDocument doc = JsonDocument.Parse(json)) return Plain(doc.RootElement);
        }

        private static object Plain(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var map = new Dictionary<string, object>();
                    // When a key appears twice, the indexer assignment keeps the later value.
                    foreach (JsonProperty p in e.EnumerateObject()) map[p.Name] = Plain(p.Value);
                    return map;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement x in e.EnumerateArray()) list.Add(Plain(x));
                    return list;
                case JsonValueKind.String: return e.GetString();
                // Every number becomes a double, so integers beyond 2^53 lose precision.
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
