namespace SolleDex.Models;

/// <summary>
/// Read by name through StringEnumConverter. Info is what the monitoring reminders write.
/// </summary>
public enum NotificationType
{
    Info,
    Grade,
    Assignment,
    Message,
    Attendance
}
