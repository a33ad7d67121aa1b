using System.Text.Json;
namespace Telsatec.RimWorld.Runtime;
/// <summary>
/// Reads JSON files with a size limit and writes them atomically: a uniquely named temp file is
/// written, flushed to disk and then moved over the target, so readers see old or new content only.
/// </summary>
public static class AtomicJson
{
    public const long DefaultMaximumBytes = 16L << 20;
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public static T Read<T>(string path, long maximumBytes = DefaultMaximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before anything is read, so an oversized file is never loaded.
        if (stream.Length > maximumBytes) throw new InvalidDataException($"JSON-Datei ist zu groß: {path}");
        return JsonSerializer.Deserialize<T>(stream, Options) ?? throw new JsonException($"JSON-Datei ist leer: {path}");
    }
    public static void Write<T>(string path, T value)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Options);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
