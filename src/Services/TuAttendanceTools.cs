/*
 * Formats attendance timestamps in UTC+8, describes check-in lateness against a scheduled time,
 * and validates a day's time settings into an anonymous object. Unparseable inputs yield "—", null
 * or a fallback rather than throwing, except in Schedule.
 */
namespace SolleDex.Services;
using System; using System.Linq;
using System.Text.RegularExpressions; using Newtonsoft.Json.Linq;
public static class TuAttendanceTools {
    public static string? WitaDate(string? value)=>DateTimeOffset.TryParse(value, out var d)?d.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd"):null;
    /// <summary>
    /// Needs at least five characters before parsing; output is always HH:mm.
    /// </summary>
    public static string Clock(string? value, string fallback)=>value?.Length>=5 && TimeOnly.TryParse(value,out var t)?t.ToString("HH:mm",System.Globalization.CultureInfo.InvariantCulture):fallback;
    public static string Stamp(JToken value)=>DateTimeOffset.TryParse((string?)value,out var t)?t.ToOffset(TimeSpan.FromHours(8)).ToString("HH:mm"):"—";
    public static string Timestamp(JToken value)=>DateTimeOffset.TryParse((string?)value,out var t)?t.ToOffset(TimeSpan.FromHours(8)).ToString("dd MMM yyyy HH:mm"):"—";
    public static string Delay(string? checkIn,DateOnly date,string? schedule,bool? late){
        if(!DateTimeOffset.TryParse(checkIn,out var checkInAt)||!TimeOnly.TryParse(schedule,out var scheduledTime))return "—";
        // The scheduled time is read as UTC+8 wall-clock time on the given date.
        var expected=new DateTimeOffset(date.ToDateTime(scheduledTime),TimeSpan.FromHours(8));
        // Both instants are floored to whole minutes first, so check-in 07:31:59 against 07:30
        // counts as 1 minute.
        var minutes=Math.Floor(checkInAt.ToUnixTimeMilliseconds()/60000.0)-Math.Floor(expected.ToUnixTimeMilliseconds()/60000.0);
        if(minutes<=0)return "Tepat waktu";
        // A late flag that is not true means past schedule but within tolerance.
        return (late is true?"Terlambat ":"Lewat jadwal ")+minutes.ToString("0")+" menit"+(late is true?"":" · dalam toleransi");
    }
    public static object Schedule(string start,string end,string minutes,string windowStart,string windowEnd,string departureEnd){
        // Fixed-width HH:mm makes ordinal comparison match clock order; any broken order or
        // tolerance outside 0–180 throws.
        if(new[]{windowStart,start,windowEnd,end,departureEnd}.Any(c=>!Regex.IsMatch(c,@"^([01]\d|2[0-3]):[0-5]\d$"))||string.CompareOrdinal(windowStart,start)>0||string.CompareOrdinal(start,windowEnd)>0||string.CompareOrdinal(windowEnd,end)>=0||string.CompareOrdinal(end,departureEnd)>0||!int.TryParse(minutes,out var tolerance)||tolerance is<0 or>180)throw new InvalidOperationException("Urutan jam: mulai datang ≤ jam masuk ≤ akhir datang < mulai pulang ≤ akhir pulang. Toleransi 0–180 menit.");
        return new { start, end, minutes=tolerance,window_start=windowStart,window_end=windowEnd,departure_end=departureEnd };
    }
}
