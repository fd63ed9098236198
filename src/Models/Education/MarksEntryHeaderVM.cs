/*
 * Gathers what the marks-entry screen shows about one sitting: the ids of the exam, period, class,
 * section and exam type, their display names, the status, and the scale against which entered
 * marks are read.
 */
namespace TalriVan.Models.Education;

/// <summary>The sitting shown above the marks-entry grid.</summary>
public class MarksEntryHeaderVM
{
    public long ExamId { get; set; }
    public long ExamScheduleId { get; set; }
    public long BusinessPeriodId { get; set; }
    public long ClassId { get; set; }
    public long SectionId { get; set; }
    public long ExamTypeItemId { get; set; }
    public string? ExamName { get; set; }
    public string? BusinessPeriod { get; set; }
    public string? ClassName { get; set; }
    public string? SectionName { get; set; }
    public string? SubjectName { get; set; }
    public string? Status { get; set; }
    public decimal MaximumMarks { get; set; }
    public decimal PassingMarks { get; set; }
}
