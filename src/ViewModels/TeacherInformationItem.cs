/*
 * Pairs an Information record with display-ready title, content, date and audience text and a
 * pinned flag.
 */
using SolleDex.Models;

namespace SolleDex.ViewModels;

public sealed class TeacherInformationItem
{
    public required Information Source { get; init; }
    public string Title { get; init; } = "";
    public string Content { get; init; } = "";
    public string DateText { get; init; } = "";
    public string AudienceText { get; init; } = "";
    public bool IsPinned { get; init; }
}
