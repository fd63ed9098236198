/*
 * Flattens a sitting for a list. It keeps the ids needed for links, shows class, section and
 * subject by name, and gives the invigilator as a display string instead of InvigilatorStaffId.
 */
namespace TalriVan.Models.Education;

/// <summary>A row of an exam's sitting list.</summary>
public class ExamScheduleVM
{
    public long ExamScheduleId { get; set; }
    public long ExamId { get; set; }
    public string? ClassName { get; set; }
    public string? SectionName { get; set; }
    public string? SubjectName { get; set; }
    public DateTime ExamDate { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public decimal MaximumMarks { get; set; }
    public decimal PassingMarks { get; set; }
    public string? RoomNo { get; set; }
    public string? Invigilator { get; set; }
}
