/*
 * Reads and writes the app's JSON files (prefs, state, caches), and reads typed values out of
 * JSON nodes without throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public static class JsonFile
{
    /// <summary>The file's JSON, or null when it is missing or unreadable.</summary>
    public static JsonNode? Read(string path)
    {
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Writes through a temporary file so a crash leaves the old copy whole.</summary>
    public static void Write(string path, JsonNode? node, bool indented = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, node?.ToJsonString(new JsonSerializerOptions { WriteIndented = indented }) ?? "null");
        File.Move(tmp, path, true);
    }

    public static string? Str(JsonNode? n, string key) => Str(n is JsonObject o ? o[key] : null);
    public static string? Str(JsonNode? v) =>
        v is JsonValue j && j.TryGetValue<string>(out var s) ? s : null;

    public static double? Num(JsonNode? n, string key) => Num(n is JsonObject o ? o[key] : null);
    public static double? Num(JsonNode? v)
    {
        if (v is not JsonValue j) return null;
        if (j.TryGetValue<double>(out var d)) return d;
        if (j.TryGetValue<long>(out var l)) return l;
        if (j.TryGetValue<int>(out var i)) return i;
        if (j.TryGetValue<JsonElement>(out var e) && e.ValueKind == JsonValueKind.Number) return e.GetDouble();
        return null;
    }

    public static bool? Bool(JsonNode? n, string key) => Bool(n is JsonObject o ? o[key] : null);
    public static bool? Bool(JsonNode? v)
    {
        if (v is not JsonValue j) return null;
        if (j.TryGetValue<bool>(out var b)) return b;
        if (j.TryGetValue<JsonElement>(out var e) && e.ValueKind is JsonValueKind.True or JsonValueKind.False) return e.GetBoolean();
        return null;
    }
}
