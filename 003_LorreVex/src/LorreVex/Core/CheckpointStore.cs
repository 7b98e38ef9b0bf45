using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorreVex.Core;

/// <summary>Keeps the outcome of each step of a case ("analysis", "mapping", "recovery", "validation") as JSON in the case folder.</summary>
public static class CheckpointStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        IncludeFields = true,   // tuples keep their fields
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Writes Checkpoints/&lt;step&gt;.json, replacing the step's previous checkpoint.</summary>
    public static void Save(CaseFolder folder, string step, string summary, IDictionary<string, object?> data)
    {
        string dir = Path.Combine(folder.Root, "Checkpoints");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, step + ".json"), JsonSerializer.Serialize(
            new { Step = step, SavedUtc = DateTime.UtcNow, Summary = summary, Data = data }, Json));
    }
}
