/*
 * Plain data row for one teacher: identity, contact details, class and assessment counts, role,
 * and a last-activity text with a fixed default.
 */
using SolleDex.Models;

namespace SolleDex.ViewModels;

public class TeacherDetailItem
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public int ClassCount { get; set; }
    public UserRole Role { get; set; }
    public string LastActivity { get; set; } = "Belum ada";
    public int AssessmentCount { get; set; }
}
