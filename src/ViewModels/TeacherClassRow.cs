using SolleDex.Models;

namespace SolleDex.ViewModels;

// Row model for the teacher "Kelas Saya" list.
public record TeacherClassRow(
    ClassRoom ClassRoom,
    string Role,
    bool IsHomeroom,
    int MemberCount);
