/*
 * Defines an exam held in one academic period of a company, running from StartDate to EndDate. It
 * has an optional result date, a flag for publishing results, an optional question paper name and
 * path, and a status.
 */
namespace TalriVan.Models;

/// <summary>An examination of an academic period (table Exams).</summary>
public class Exam
{
    public long ExamId { get; set; }
    public long CompanyId { get; set; }
    public long BusinessPeriodId { get; set; }
    public long ExamTypeItemId { get; set; }
    public string ExamName { get; set; } = "";
    public string? Description { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime? ResultDate { get; set; }
    /// <summary>
    /// PublishResult is separate from ResultDate, so a result date can be set while results stay
    /// unpublished.
    /// </summary>
    public bool PublishResult { get; set; }
    public string? Status { get; set; }
    public string? QuestionPaperName { get; set; }
    public string? QuestionPaperPath { get; set; }
    public string? Remarks { get; set; }
    public int UpdatedBy { get; set; }
}
