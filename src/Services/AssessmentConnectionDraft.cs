/*
 * Keeps one JSON draft of an attempt's answers per user and attempt under the offline data root,
 * which can be read back, rewritten and deleted.
 */
using System.IO;
using Newtonsoft.Json;

namespace SolleDex.Services;

internal sealed class AssessmentConnectionDraft
{
    public Guid AttemptId { get; set; }
    public Dictionary<Guid, string?> Answers { get; set; } = [];
    public bool Active { get; set; }

    public static string PathFor(Guid user, Guid attempt) =>
        Path.Combine(OfflineDatabaseService.DataRoot, "assessment-connections", user.ToString(), attempt + ".json");

    public static AssessmentConnectionDraft? Read(Guid user, Guid attempt)
    {
        try
        {
            var path = PathFor(user, attempt);
            // A missing file or unparseable JSON both yield null, while other I/O errors still
            // propagate.
            return File.Exists(path) ? JsonConvert.DeserializeObject<AssessmentConnectionDraft>(File.ReadAllText(path)) : null;
        }
        catch (JsonException) { return null; }
    }

    public void Write(Guid user)
    {
        var path = PathFor(user, AttemptId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes a sibling .tmp file and then moves it over the target, so the existing draft is
        // replaced in one move.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonConvert.SerializeObject(this));
        File.Move(temp, path, true);
    }

    public static void Remove(Guid user, Guid attempt)
    {
        var path = PathFor(user, attempt);
        if (File.Exists(path)) File.Delete(path);
    }
}
