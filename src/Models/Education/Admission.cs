/*
 * Carries one admission application: the student's identity and contacts, parents and guardian,
 * address, previous school, medical details, and flags for the papers handed in. BusinessPeriodId
 * and ClassId are required ids, while SectionId and the optional student fields may stay null.
 * Status follows the application through its steps. The values here are the data that approval
 * copies into the new student row, so a field added here does not reach the student unless that
 * copy is changed as well.
 */
namespace TalriVan.Models.Education;

/// <summary>An admission application (table Admissions); Approve turns it into a Students row.</summary>
public class Admission
{
    public long AdmissionId { get; set; }
    public long CompanyId { get; set; }
    public string? AdmissionNo { get; set; }
    public DateTime AdmissionDate { get; set; }
    public long BusinessPeriodId { get; set; }
    public long ClassId { get; set; }
    /// <summary>
    /// Nullable, so an application can be stored with no section chosen.
    /// </summary>
    public long? SectionId { get; set; }
    public string? RollNo { get; set; }
    public string? FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string? LastName { get; set; }
    public string? Gender { get; set; }
    /// <summary>
    /// Nullable, unlike AdmissionDate, which always holds a value.
    /// </summary>
    public DateTime? DateOfBirth { get; set; }
    public string? BloodGroup { get; set; }
    public string? Nationality { get; set; }
    public string? Religion { get; set; }
    public string? Caste { get; set; }
    public string? StudentMobile { get; set; }
    public string? StudentEmail { get; set; }
    public string? AadhaarNo { get; set; }
    public string? BirthCertificateNo { get; set; }
    public string? FatherName { get; set; }
    public string? FatherMobile { get; set; }
    public string? FatherEmail { get; set; }
    public string? FatherOccupation { get; set; }
    public string? MotherName { get; set; }
    public string? MotherMobile { get; set; }
    public string? MotherEmail { get; set; }
    public string? MotherOccupation { get; set; }
    public string? GuardianName { get; set; }
    public string? GuardianMobile { get; set; }
    public string? GuardianRelationship { get; set; }
    public string? GuardianEmail { get; set; }
    public string? GuardianOccupation { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Country { get; set; }
    public string? PostalCode { get; set; }
    public string? PreviousSchoolName { get; set; }
    public string? PreviousSchoolAddress { get; set; }
    public string? PreviousSchoolBoard { get; set; }
    public string? PreviousClass { get; set; }
    public string? TransferCertificateNo { get; set; }
    public string? ReasonForLeaving { get; set; }
    public string? Allergies { get; set; }
    public string? MedicalConditions { get; set; }
    public string? DoctorName { get; set; }
    public string? DoctorPhone { get; set; }
    public string? EmergencyContactName { get; set; }
    public string? EmergencyContactPhone { get; set; }
    /// <summary>
    /// PhotoUrl holds a path, while PhotoSubmitted is a separate flag. The class does not tie the
    /// two together.
    /// </summary>
    public string? PhotoUrl { get; set; }
    /// <summary>
    /// Each flag records only whether a paper was handed in. The matching numbers, such as
    /// BirthCertificateNo, TransferCertificateNo and AadhaarNo, are separate fields that this class
    /// does not check against the flags.
    /// </summary>
    public bool BirthCertificateSubmitted { get; set; }
    public bool TransferCertificateSubmitted { get; set; }
    public bool PhotoSubmitted { get; set; }
    public bool AadhaarSubmitted { get; set; }
    public bool PassportSubmitted { get; set; }
    public string? Remarks { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// CreatedBy is a required id, while UpdatedBy is nullable, so a row that was never edited may
    /// carry null.
    /// </summary>
    public long CreatedBy { get; set; }
    public long? UpdatedBy { get; set; }
}
