/*
 * Describes one timed sitting: an exam, class, section and subject on a date, with start and end
 * times, the marks scale, an optional room and an optional invigilator. MarksEntry rows point back
 * to it through ExamScheduleId.
 */
namespace TalriVan.Models.Education;

/// <summary>One sitting of an exam: a subject for a class and section (table ExamSchedule).</summary>
public class ExamSchedule
{
    public long ExamScheduleId { get; set; }
    public long CompanyId { get; set; }
    public long ExamId { get; set; }
    public long ClassId { get; set; }
    public long SectionId { get; set; }
    public long SubjectId { get; set; }
    public DateTime ExamDate { get; set; }
    /// <summary>
    /// Times of day are kept apart from ExamDate. For example, 09:30 is TimeSpan(9, 30, 0).
    /// </summary>
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public decimal MaximumMarks { get; set; }
    /// <summary>
    /// PassingMarks uses the same scale as MaximumMarks, for example 35 of 100.
    /// </summary>
    public decimal PassingMarks { get; set; }
    public string? RoomNo { get; set; }
    public long? InvigilatorStaffId { get; set; }
    public string? Remarks { get; set; }
    public long UpdatedBy { get; set; }
}
