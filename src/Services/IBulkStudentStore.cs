using SolleDex.Models;

namespace SolleDex.Services;

/// <summary>
/// What the bulk student import needs from the server: the students already registered, the new
/// accounts and their class enrolment.
/// </summary>
public interface IBulkStudentStore
{
    bool IsOnline { get; }
    string? LastError { get; }
    Task<List<Profile>> GetRegisteredStudentsAsync();
    Task<Profile?> SaveUserAsync(UserFormModel user);
    Task<bool> AddStudentsToClassAsync(Guid classRoomId, IReadOnlyCollection<Guid> studentIds);
}
