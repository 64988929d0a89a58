/*
 * Carries one subject's assignment in a class, with optional teacher ids and placeholder teacher
 * names. DisplayName adds the code in parentheses when it is set: "Biologi" with code "BIO" gives
 * "Biologi (BIO)".
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolleDex.Models;

/// <summary>
/// Penetapan mapel di suatu kelas, dengan guru mapel + asisten.
/// </summary>
public class ClassSubjectAssignment
{
    public Guid Id { get; set; }
    public Guid SubjectId { get; set; }
    public string SubjectName { get; set; } = "";
    public string? Code { get; set; }
    public Guid? TeacherId { get; set; }
    public Guid? AssistantTeacherId { get; set; }
    public string TeacherName { get; set; } = "Belum ditentukan";
    public string AssistantName { get; set; } = "Belum ditentukan";

    public string DisplayName =>
        string.IsNullOrWhiteSpace(Code) ? SubjectName : $"{SubjectName} ({Code})";
}
