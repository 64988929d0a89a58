using Newtonsoft.Json.Linq;

namespace SolleDex.Views;

/// <summary>
/// One server row offered in a ComboBox. It keeps the whole row, so the caller can read any other
/// column of the chosen item without a second lookup.
/// </summary>
public sealed class NativeChoice
{
    public NativeChoice(string id, string label, JObject data)
    {
        Id = id;
        Label = label;
        Data = data;
    }

    public string Id { get; }
    public string Label { get; }
    public JObject Data { get; }

    /// <summary>
    /// The id is the row's "id" column. A missing or non-array token gives an empty list and rows
    /// that are not objects are skipped, so a response without the expected key shows an empty
    /// picker instead of failing.
    /// </summary>
    public static List<NativeChoice> From(JToken? rows, Func<JObject, string> label) =>
        (rows as JArray ?? []).OfType<JObject>()
            .Select(row => new NativeChoice((string?)row["id"] ?? "", label(row), row))
            .ToList();

    /// <summary>
    /// A ComboBox without DisplayMemberPath shows ToString(), so the label is what the user sees.
    /// </summary>
    public override string ToString() => Label;
}
