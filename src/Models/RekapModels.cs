/*
 * Holds report approval state for a class, plus the rows and settings for a recap export.
 * RaporApprovalInfo derives CanKepsekAct and a status label from Status and WaliSigned.
 * ExportRekap groups ExportRow items, and ExportConfig builds SafeFileName from FileName with nine
 * reserved characters replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolleDex.Models;

public class RaporApprovalInfo
{
    public Guid ClassRoomId { get; set; }
    public string ClassName { get; set; } = string.Empty;
    public string AcademicYear { get; set; } = string.Empty;
    public string Semester { get; set; } = string.Empty;
    public string Status { get; set; } = "draft"; // draft, submitted, approved, revision
    public bool WaliSigned { get; set; }
    public string? RevisionNote { get; set; }

    /// <summary>
    /// The is pattern binds tighter than &amp;&amp; and or joins the two patterns, so this is true
    /// only when WaliSigned is set and Status is draft or submitted; a signed, approved record
    /// gives false.
    /// </summary>
    public bool CanKepsekAct => WaliSigned && Status is "draft" or "submitted";

    public string StatusLabel
    {
        get
        {
            // Draft splits on the signature flag, and any status outside the four known values is
            // shown as its raw text.
            switch (Status)
            {
                case "draft":
                    return WaliSigned ? "Sudah TTD wali kelas" : "Belum ditandatangani";
                case "submitted":
                    return "Menunggu kepala sekolah";
                case "approved":
                    return "Disetujui kepala sekolah";
                case "revision":
                    return "Perlu revisi";
                default:
                    return Status;
            }
        }
    }
}

public class ExportRekap
{
    public string TeacherName { get; set; } = string.Empty;
    public string ExportType { get; set; } = "monitoring";
    /// <summary>
    /// Set once, in local time, when the object is constructed.
    /// </summary>
    public DateTime ExportDate { get; set; } = DateTime.Now;
    public List<ExportRow> Rows { get; set; } = new();
}

public class ExportRow
{
    public Guid StudentId { get; set; }
    public string StudentName { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string TypeLabel { get; set; } = string.Empty;
    public int WeekNumber { get; set; }
    public string WeekLabel { get; set; } = string.Empty;
    public string Indicator { get; set; } = string.Empty;

    /// <summary>
    /// Each weekday column starts as a dash, so a day without data still shows a mark.
    /// </summary>
    public string Senin { get; set; } = "—";
    public string Selasa { get; set; } = "—";
    public string Rabu { get; set; } = "—";
    public string Kamis { get; set; } = "—";
    public string Jumat { get; set; } = "—";
    public string Sabtu { get; set; } = "—";
    public string Ahad { get; set; } = "—";

    public int SortOrder { get; set; }
    public int? Value { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string IndicatorOrSubject { get; set; } = string.Empty;
}

public class ExportConfig
{
    public string FileName { get; set; } = string.Empty;
    public string? Preface { get; set; } = null;
    public bool IncludeHeader { get; set; } = true;
    public bool IncludeDateTime { get; set; } = true;
    public string DateFormat { get; set; } = "dd/MM/yyyy HH:mm";
    [NotMapped]
    public string SafeFileName {
        // Replaces each of the nine listed characters with an underscore and leaves everything
        // else as it is: "Rekap 7/A: Juli" becomes "Rekap 7_A_ Juli", and an empty name stays
        // empty.
        get {
            char[] invalid = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
            string safe = FileName;
            foreach (char c in invalid)
            {
                safe = safe.Replace(c.ToString(), "_");
            }
            return safe;
        }
    }
}
