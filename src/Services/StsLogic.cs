using System.Globalization;
using System.Text.RegularExpressions;
using SolleDex.Models;

namespace SolleDex.Services;

/// <summary>
/// Rules shared by score entry, the report sheets and report verification.
/// </summary>
public static class StsLogic
{
    private static readonly Regex Numbered = new(@"^(formatif|sumatif)\s*(\d+)$", RegexOptions.IgnoreCase);
    private static readonly Regex TrailingNumber = new(@"(\d+)\s*$");

    /// <summary>
    /// Tells which report component a score is and its number. A "Formatif N" or "Sumatif N"
    /// title decides by itself; "STS" and "SAS" titles are those components whatever category
    /// they were parked under; otherwise the category decides, with the legacy tugas counted as
    /// formative and ulangan_harian as summative, numbered by the title's trailing digits (0 when
    /// it has none). Any other category is no component and has no type.
    /// </summary>
    public static (string? Type, int Position) Classify(string category, string title)
    {
        var text = (title ?? string.Empty).Trim();
        var numbered = Numbered.Match(text);
        if (numbered.Success)
            return (numbered.Groups[1].Value.ToLowerInvariant(), int.Parse(numbered.Groups[2].Value, CultureInfo.InvariantCulture));
        if (text.Equals("STS", StringComparison.OrdinalIgnoreCase)) return ("sts", 0);
        if (text.Equals("SAS", StringComparison.OrdinalIgnoreCase)) return ("sas", 0);
        var type = (category ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "formatif" or "tugas" => "formatif",
            "sumatif" or "ulangan_harian" => "sumatif",
            "sts" => "sts",
            "sas" => "sas",
            _ => null
        };
        if (type is "sts" or "sas") return (type, 0);
        var number = TrailingNumber.Match(text);
        return (type, number.Success ? int.Parse(number.Groups[1].Value, CultureInfo.InvariantCulture) : 0);
    }

    /// <summary>
    /// How many formative and summative columns the scores fill: the highest number of each.
    /// </summary>
    public static (int formatif, int sumatif) ComponentCounts(IEnumerable<StsScoreRow> rows)
    {
        int formatif = 0, sumatif = 0;
        foreach (var row in rows)
        {
            var (type, position) = Classify(row.Category, row.Title);
            if (type == "formatif") formatif = Math.Max(formatif, position);
            else if (type == "sumatif") sumatif = Math.Max(sumatif, position);
        }
        return (formatif, sumatif);
    }

    /// <summary>
    /// A score is a number from 0 to 100 with a point or a comma as decimal separator; anything
    /// else, blank included, gives null.
    /// </summary>
    public static decimal? ParseScore(string? text)
    {
        var value = text?.Trim().Replace(',', '.');
        if (string.IsNullOrEmpty(value)
            || !decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var score)
            || score > 100)
            return null;
        return score;
    }

    /// <summary>
    /// Reads what a report's QR code holds: the link ".../verifikasi-rapor/{token}?s={student}"
    /// or the bare token. Null when neither form is found.
    /// </summary>
    public static (Guid token, Guid? studentId)? ParseVerifyInput(string input)
    {
        var text = (input ?? string.Empty).Trim();
        if (Guid.TryParse(text, out var bare)) return (bare, null);
        var link = Regex.Match(text, @"/verifikasi-rapor/([0-9a-fA-F-]{36})(?:\?(?:.*&)?s=([0-9a-fA-F-]{36}))?");
        if (!link.Success || !Guid.TryParse(link.Groups[1].Value, out var token)) return null;
        return (token, Guid.TryParse(link.Groups[2].Value, out var student) ? student : null);
    }
}
