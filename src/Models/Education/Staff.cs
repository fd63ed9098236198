/*
 * Extends a company user with employment, personal, banking and document data. UserId ties the
 * profile to its user row, and StaffId is the profile's own id. The document properties store web
 * paths to uploaded files, not the file contents. Every field except the ids, ExperienceYears and
 * Salary is nullable, so a profile can be saved with only a user attached.
 */
namespace TalriVan.Models.Education;

/// <summary>A staff profile of a company user (table Staff), with its uploaded documents' web paths.</summary>
public class Staff
{
    public long StaffId { get; set; }
    public long CompanyId { get; set; }
    /// <summary>
    /// Non-nullable, so every profile names exactly one user.
    /// </summary>
    public long UserId { get; set; }
    public string? StaffNo { get; set; }
    public DateTime? JoiningDate { get; set; }
    public string? EmployeeCode { get; set; }
    public string? Status { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? Gender { get; set; }
    public string? BloodGroup { get; set; }
    public string? MaritalStatus { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? Country { get; set; }
    public string? PostalCode { get; set; }
    public string? EmergencyContactName { get; set; }
    public string? EmergencyContactPhone { get; set; }
    public string? Qualification { get; set; }
    /// <summary>
    /// ExperienceYears counts whole years and Salary is a decimal amount. Both default to zero when
    /// unset.
    /// </summary>
    public int ExperienceYears { get; set; }
    public decimal Salary { get; set; }
    public string? BankName { get; set; }
    public string? AccountNumber { get; set; }
    public string? IFSC { get; set; }
    /// <summary>
    /// PhotoPath and the Url properties are nullable. Null means no path is stored for that
    /// document.
    /// </summary>
    public string? PhotoPath { get; set; }
    public string? AadhaarUrl { get; set; }
    public string? PassportUrl { get; set; }
    public string? QualificationCertificateUrl { get; set; }
    public string? ExperienceCertificateUrl { get; set; }
    public string? BankDocumentUrl { get; set; }
}
