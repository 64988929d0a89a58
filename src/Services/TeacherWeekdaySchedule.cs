/*
 * Finds a date's effective weekday schedule row and numbers PINs for ordering.
 */
namespace SolleDex.Services;
using System; using System.Linq; using Newtonsoft.Json.Linq;
using System.Globalization;
public static class TeacherWeekdaySchedule {
    /// <summary>
    /// Sunday maps to 7; the latest effective_from not after the date wins, else null.
    /// </summary>
    public static JToken ForDate(JArray rows, DateOnly date) => rows.Where(r=>(int?)r["weekday"]==(date.DayOfWeek==DayOfWeek.Sunday?7:(int)date.DayOfWeek) && string.CompareOrdinal((string)r["effective_from"], date.ToString("yyyy-MM-dd"))<=0).Cast<JToken>().OrderByDescending(r=>(string)r["effective_from"], StringComparer.Ordinal).FirstOrDefault()!;
    /// <summary>
    /// Digits only; "0042" gives 42, anything else -1.
    /// </summary>
    public static decimal MachineOrder(string pin)=>decimal.TryParse(pin, NumberStyles.None, CultureInfo.InvariantCulture, out var n)?n:-1;
}
