namespace TalriVan.Models.Education;

/// <summary>A line of the marks-entry grid (posted back as Students[i]).</summary>
public class StudentMarksVM
{
    public long StudentId { get; set; }
    public string? StudentNo { get; set; }
    public string? RollNo { get; set; }
    public string? StudentName { get; set; }
    public long? MarksEntryId { get; set; }
    public decimal? MarksObtained { get; set; }
    public bool IsAbsent { get; set; }
    public string? Remarks { get; set; }
}
