/*
 * Records one student's marks for one sitting. It has no id of its own, so the exam, the sitting
 * and the student identify the row between them.
 */
namespace TalriVan.Models.Education;

/// <summary>A student's marks for one sitting (table MarksEntry).</summary>
public class MarksEntry
{
    public long CompanyId { get; set; }
    public long ExamId { get; set; }
    public long ExamScheduleId { get; set; }
    public long StudentId { get; set; }
    public decimal MarksObtained { get; set; }
    /// <summary>
    /// IsAbsent is separate from MarksObtained, so an absent student still carries a MarksObtained
    /// value, which is zero by default.
    /// </summary>
    public bool IsAbsent { get; set; }
    public string? Remarks { get; set; }
    public long CreatedBy { get; set; }
    public long UpdatedBy { get; set; }
}
