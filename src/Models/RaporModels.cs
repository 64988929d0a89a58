using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.Models;

/// <summary>A student of a class roster as the score sheets and reports list them.</summary>
public class SheetStudent
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Nisn { get; set; }
    /// <summary>Roll number, given by the sheet that lists the student.</summary>
    public int No { get; set; }
}

/// <summary>A subject of a class (a class_subjects row) on the report sheet.</summary>
public class SheetSubject
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string? Category { get; set; }
    public bool IsMulok => SubjectCategories.IsMulok(Category);
}

/// <summary>
/// One stored score. Category and Title together tell which component it is; see
/// <see cref="SolleDex.Services.StsLogic.Classify"/>.
/// </summary>
public class StsScoreRow
{
    public Guid ClassSubjectId { get; set; }
    public Guid StudentId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public decimal? Score { get; set; }
}

/// <summary>The homeroom teacher's notes, place and date of one student's report.</summary>
public class RaporRecord
{
    public string? Notes { get; set; }
    public string? Place { get; set; }
    public string? Date { get; set; }
}

/// <summary>Everything a class report sheet shows for one period.</summary>
public class RaporSheetData
{
    public List<SheetStudent> Students { get; set; } = new();
    public List<SheetSubject> Subjects { get; set; } = new();
    public List<StsScoreRow> Scores { get; set; } = new();
    public Dictionary<Guid, RaporRecord> Records { get; } = new();

    /// <summary>The highest formative number among the scores, so every one has a column.</summary>
    public int FormatifColumnCount => SolleDex.Services.StsLogic.ComponentCounts(Scores).formatif;
}

/// <summary>The digital-signature state of a class report (rapor_signatures rpc).</summary>
public class RaporSignatures
{
    public string Status { get; set; } = "none";
    public string? HeadmasterName { get; set; }
    public string? HomeroomName { get; set; }
    public string? WaliToken { get; set; }
    public string? WaliName { get; set; }
    public string? KepsekToken { get; set; }
    public string? KepsekName { get; set; }
    public string? RevisionNote { get; set; }
}

/// <summary>What the rapor_verify rpc says of a signature token.</summary>
public class RaporVerifyResult
{
    public bool Valid { get; set; }
    public string? Role { get; set; }
    public string? SignerName { get; set; }
    public string? SignedAt { get; set; }
    public string? ClassName { get; set; }
    public string? AcademicYear { get; set; }
    public string? Semester { get; set; }
    public string? StudentName { get; set; }
}

/// <summary>
/// A subject the teacher teaches in one class. The counts are filled in after the list is shown,
/// so they notify.
/// </summary>
public partial class TeacherClassSubject : ObservableObject
{
    public Guid Id { get; set; }
    public Guid ClassRoomId { get; set; }
    public string ClassName { get; set; } = string.Empty;
    public string SubjectName { get; set; } = string.Empty;
    [ObservableProperty] private int _studentCount;
    [ObservableProperty] private string _averageText = "-";

    public override string ToString() => $"{ClassName} · {SubjectName}";
}
