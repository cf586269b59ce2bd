using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraveRio.Core;

/// A tiny typed JSON file. Save is write-then-rename so a crash never leaves a
/// half-written file for the next launch to choke on. Load falls back to a fresh
/// default when the file is missing or unreadable.
public sealed class JsonFile<T> where T : class, new()
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public JsonFile(string path) => Path = path;
    public string Path { get; }

    public T Load()
    {
        try
        {
            if (!File.Exists(Path)) return new T();
            // A file holding just null deserializes to null.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path), Options) ?? new T();
        }
        catch (Exception)
        {
            // Malformed JSON also yields a default, which the next Save overwrites.
            return new T();
        }
    }

    public void Save(T value)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        // Rename only after the full write, so readers see the old file or the new one, never a
        // partial one.
        File.Move(tmp, Path, overwrite: true);
    }
}
