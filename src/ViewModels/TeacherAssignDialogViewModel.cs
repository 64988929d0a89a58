/*
 * Id-and-label pairs for pickers; LoadTeachersAsync uses a TeacherChoice with a null Id to mean no
 * teacher.
 */
namespace SolleDex.ViewModels;

public class TeacherChoice
{
    public Guid? Id { get; init; }
    public string Label { get; init; } = string.Empty;
}

public class SubjectChoice
{
    public Guid? Id { get; init; }
    public string Label { get; init; } = string.Empty;
}
