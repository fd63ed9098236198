/*
 * Plain settable properties with no logic: every text field is nullable, so an absent value stays
 * null, while AdmissionId and AdmissionDate are value types and default to 0 and
 * DateTime.MinValue.
 */
namespace TalriVan.Pages.Education.Admissions;

/// <summary>A row of the admissions list.</summary>
public class AdmissionVM
{
    public long AdmissionId { get; set; }
    public string? AdmissionNo { get; set; }
    public DateTime AdmissionDate { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? ClassName { get; set; }
    public string? SectionName { get; set; }
    public string? StudentMobile { get; set; }
    public string? Status { get; set; }
}
