/*
 * Summarises one student's result in one exam across all its sittings: counts of subjects by
 * state, marks summed against the summed maximum, a percentage, grade, result status and rank. Ids
 * and names of the exam, class and section come with it for display and links.
 */
namespace TalriVan.Models.Education;

/// <summary>A student's result over all sittings of an exam.</summary>
public class StudentResultVM
{
    public long StudentId { get; set; }
    public string? StudentNo { get; set; }
    public string? RollNo { get; set; }
    public string? StudentName { get; set; }
    public string? ExamName { get; set; }
    public string? ClassName { get; set; }
    public string? SectionName { get; set; }
    public long ExamId { get; set; }
    public long ClassId { get; set; }
    public long SectionId { get; set; }
    /// <summary>
    /// Five separate counts. This class does not check that the entered, absent, passed and failed
    /// counts agree with TotalSubjects.
    /// </summary>
    public int TotalSubjects { get; set; }
    public int EnteredSubjects { get; set; }
    public int AbsentSubjects { get; set; }
    public int PassedSubjects { get; set; }
    public int FailedSubjects { get; set; }
    public decimal MaximumMarks { get; set; }
    public decimal TotalMarks { get; set; }
    /// <summary>
    /// Percentage is a stored value. This class does not compute it from TotalMarks and
    /// MaximumMarks.
    /// </summary>
    public decimal Percentage { get; set; }
    public string? Grade { get; set; }
    public string? ResultStatus { get; set; }
    /// <summary>
    /// Rank is a plain int and stays zero when no rank is set.
    /// </summary>
    public int Rank { get; set; }
    public string? Remarks { get; set; }
}
