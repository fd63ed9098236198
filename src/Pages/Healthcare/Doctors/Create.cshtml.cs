/*
 * Lets a user with the DOCTORS_CREATE permission add a doctor record for the company named in
 * their CompanyId claim. The GET handler checks the permission and the claim, fills the department
 * and country dropdowns, and sets defaults. The POST handler repeats those checks and reloads the
 * lists. It then validates and trims the input and rejects a name, registration number or email
 * that already exists in the company. Next it draws a doctor code from a database sequence,
 * inserts the row, reads back its id, writes an audit entry and redirects to Index. Every query
 * uses Dapper over a SqlConnection built from the "B2BDB" connection string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Configuration;
using TalriVan.Services;
using Dapper;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Healthcare.Doctors
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        private readonly LoggingService _logger;

        public CreateModel(
            IConfiguration config,
            PermissionService permissionService,
            LoggingService logger)
        {
            _config = config;
            _permissionService = permissionService;
            _logger = logger;
        }

        /// <summary>
        /// Filled from posted form fields on POST only. Fields arrive under keys such as
        /// "Doctor.Email", which is why the custom errors below use those keys.
        /// </summary>
        [BindProperty]
        public DoctorInputModel Doctor { get; set; } = new();

        /// <summary>
        /// Neither list is bound from the form, so each request must rebuild them from the database
        /// before the page renders.
        /// </summary>
        public List<SelectListItem> Departments { get; set; } = new();
        public List<SelectListItem> Countries { get; set; } = new();

        public class DoctorInputModel
        {
            public long DoctorId { get; set; }

            /// <summary>
            /// The insert does not read DoctorCode or DoctorId from this model; the stored code
            /// comes from Seq_DoctorCode and the id from the database.
            /// </summary>
            public string DoctorCode { get; set; } = "";

            /// <summary>
            /// Only the length is checked here. An empty or whitespace-only name is caught in
            /// OnPostAsync after trimming.
            /// </summary>
            [StringLength(50)]
            public string DoctorName { get; set; } = "";

            [Required]
            public string? Title { get; set; }

            public string? Gender { get; set; }

            [DataType(DataType.Date)]
            public DateTime? DateOfBirth { get; set; }

            // =========================
            // PROFESSIONAL
            // =========================

            [Required]
            public long? DepartmentId { get; set; }

            [StringLength(50)]
            public string? Specialization { get; set; }

            [StringLength(50)]
            public string? Qualification { get; set; }

            [StringLength(20)]
            public string? RegistrationNo { get; set; }

            [StringLength(50)]
            public string? MedicalCouncil { get; set; }

            /// <summary>
            /// Range accepts null, so a blank experience field passes and is stored as NULL.
            /// </summary>
            [Range(0, 99)]
            public int? YearsOfExperience { get; set; }

            [Range(0, 99)]
            public int? MonthsOfExperience { get; set; }

            // =========================
            // CONTACT
            // =========================

            [StringLength(20)]
            public string? Mobile { get; set; }

            [EmailAddress]
            [StringLength(100)]
            public string? Email { get; set; }

            [StringLength(200)]
            public string? Address { get; set; }

            [StringLength(20)]
            public string? City { get; set; }

            public string? Country { get; set; }

            [StringLength(20)]
            public string? PostalCode { get; set; }

            public string? Nationality { get; set; }

            [StringLength(50)]
            public string? Languages { get; set; }

            [StringLength(20)]
            public string? EmergencyContact { get; set; }

            // =========================
            // FEES
            // =========================

            [Range(0, 999999.99)]
            public decimal ConsultationFee { get; set; }

            /// <summary>
            /// The upper bound here is one digit shorter than the one on ConsultationFee.
            /// </summary>
            [Range(0, 99999.99)]
            public decimal FollowUpFee { get; set; }

            // =========================
            // EMPLOYMENT
            // =========================

            public DateTime? JoiningDate { get; set; }

            public TimeSpan? AvailableFrom { get; set; }

            public TimeSpan? AvailableTo { get; set; }

            public string? EmploymentType { get; set; }

            // =========================
            // STATUS
            // =========================

            public bool IsAvailable { get; set; } = true;

            /// <summary>
            /// Both flags start true, and OnGetAsync sets them again before the form first renders.
            /// </summary>
            public bool IsActive { get; set; } = true;

            [StringLength(500)]
            public string? Notes { get; set; }
        }

        public async Task<IActionResult> OnGetAsync()
        {
            // The permission is checked before any claim is read, so a user without access goes to
            // /AccessDenied even when the CompanyId claim is missing.
            bool hasPermission =
                await _permissionService.HasPermission(HttpContext, "DOCTORS_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyIdClaim = User.FindFirst("CompanyId");

            if (companyIdClaim == null)
            {
                return RedirectToPage("/Login");
            }

            // long.Parse throws if the claim value is not a whole number; there is no fallback.
            long companyId = long.Parse(companyIdClaim.Value);

            await LoadDepartments(companyId);
            await LoadCountries();

            Doctor.IsActive = true;
            Doctor.IsAvailable = true;
            // The joining date defaults to the server's local date, not the client's.
            Doctor.JoiningDate = DateTime.Today;

            return Page();
        }

        /// <summary>
        /// Departments are active Items rows in this company whose category is named 'Department',
        /// sorted by name. ItemId is cast to text so it fits SelectListItem.Value, and the posted
        /// choice binds back into the long? DepartmentId.
        /// </summary>
        private async Task LoadDepartments(long companyId)
        {
            using var con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            var departments =
                await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(I.ItemId AS NVARCHAR(20)) AS Value,
    I.ItemName AS Text
FROM Items I
INNER JOIN Categories C
    ON I.CategoryId = C.CategoryId
WHERE
    I.CompanyId = @CompanyId
    AND I.IsActive = 1
    AND C.CategoryName = 'Department'
ORDER BY I.ItemName",
                new { CompanyId = companyId });

            Departments = departments.ToList();
        }

        /// <summary>
        /// Countries are not filtered by company. Value is CountryCode, so the Country field stores
        /// the code and not the name.
        /// </summary>
        private async Task LoadCountries()
        {
            using var con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            var countries =
                await con.QueryAsync<SelectListItem>(@"

SELECT

CountryCode Value,
CountryName Text

FROM Countries

WHERE IsActive=1

ORDER BY CountryName");

            Countries = countries.ToList();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            bool hasPermission =
                await _permissionService.HasPermission(HttpContext, "DOCTORS_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyIdClaim = User.FindFirst("CompanyId");
            // The user id comes from the standard NameIdentifier claim type. Both claims are
            // required, and a missing one sends the user to /Login.
            var userIdClaim = User.FindFirst(
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"
            );

            if (companyIdClaim == null || userIdClaim == null)
            {
                return RedirectToPage("/Login");
            }

            long companyId = long.Parse(companyIdClaim.Value);
            long userId = long.Parse(userIdClaim.Value);

            // The lists are loaded before any validation, so every return Page() path below
            // redisplays the form with its dropdowns filled.
            await LoadDepartments(companyId);
            await LoadCountries();

            if (!ModelState.IsValid)
            {
                return Page();
            }

            // Trimming runs after attribute validation, so StringLength was measured on the
            // untrimmed text. The duplicate checks and the insert use the trimmed values. Only
            // these six fields are trimmed; the rest are stored as posted.
            Doctor.DoctorName = Doctor.DoctorName?.Trim() ?? "";
            Doctor.Mobile = Doctor.Mobile?.Trim();
            Doctor.Email = Doctor.Email?.Trim();
            Doctor.Specialization = Doctor.Specialization?.Trim();
            Doctor.Qualification = Doctor.Qualification?.Trim();
            Doctor.RegistrationNo = Doctor.RegistrationNo?.Trim();

            // For example, a name of "   " becomes "" after trimming and is rejected here.
            if (string.IsNullOrWhiteSpace(Doctor.DoctorName))
            {
                ModelState.AddModelError(
                    "Doctor.DoctorName",
                    "Doctor Name is required."
                );

                return Page();
            }

            if (!Doctor.DepartmentId.HasValue)
            {
                ModelState.AddModelError(
                    "Doctor.DepartmentId",
                    "Department is required."
                );

                return Page();
            }

            // This one connection serves all remaining queries. Dapper opens a closed connection
            // for each call and closes it again afterwards.
            using var con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            // Duplicate check
            int duplicateCount =
                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Doctors

WHERE CompanyId=@CompanyId
AND DoctorName=@DoctorName",

                    new
                    {
                        CompanyId = companyId,
                        DoctorName = Doctor.DoctorName
                    });

            if (duplicateCount > 0)
            {
                // The empty key attaches the error to the model as a whole, so it shows in a
                // validation summary rather than next to a field. Whether names match regardless
                // of case depends on the column's collation.
                ModelState.AddModelError("", "Doctor already exists.");

                return Page();
            }

            // The number is checked only when one was entered, so any number of doctors in a
            // company may have none.
            if (!string.IsNullOrWhiteSpace(Doctor.RegistrationNo))
            {
                int regCount =
                    await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Doctors

WHERE CompanyId=@CompanyId
AND RegistrationNo=@RegistrationNo",

                        new
                        {
                            CompanyId = companyId,
                            RegistrationNo = Doctor.RegistrationNo
                        });

                if (regCount > 0)
                {
                    ModelState.AddModelError(
                        "Doctor.RegistrationNo",
                        "Registration Number already exists."
                    );

                    return Page();
                }
            }

            // As with the registration number, a blank email skips the uniqueness check.
            if (!string.IsNullOrWhiteSpace(Doctor.Email))
            {
                int emailCount =
                    await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Doctors

WHERE CompanyId=@CompanyId
AND Email=@Email",

                        new
                        {
                            CompanyId = companyId,
                            Email = Doctor.Email
                        });

                if (emailCount > 0)
                {
                    ModelState.AddModelError(
                        "Doctor.Email",
                        "Email already exists."
                    );

                    return Page();
                }
            }

            // The next sequence value is left-padded with zeros to eight characters and prefixed.
            // For example, 42 becomes '0000000042', RIGHT keeps '00000042', and the code is
            // 'DOC-00000042'.
            string doctorCode =
                await con.ExecuteScalarAsync<string>(@"
SELECT
'DOC-' +
RIGHT('00000000' +
CAST(NEXT VALUE FOR Seq_DoctorCode AS VARCHAR(8)),8)");

            // Each anonymous-object member name must match an @ parameter. Members written as
            // Doctor.X take the property name X. CreatedAt is set on the server by SYSDATETIME().
            await con.ExecuteAsync(@"

INSERT INTO Doctors
(
CompanyId,
DoctorCode,
DoctorName,
Title,
DepartmentId,
Specialization,
Qualification,
RegistrationNo,
MedicalCouncil,
Gender,
DateOfBirth,
Mobile,
Email,
Address,
City,
Country,
PostalCode,
Nationality,
Languages,
EmergencyContact,
ConsultationFee,
FollowUpFee,
YearsOfExperience,
MonthsOfExperience,
JoiningDate,
EmploymentType,
AvailableFrom,
AvailableTo,
IsAvailable,
IsActive,
Notes,
CreatedBy,
CreatedAt
)
OUTPUT INSERTED.DoctorId
VALUES
(
@CompanyId,
@DoctorCode,
@DoctorName,
@Title,
@DepartmentId,
@Specialization,
@Qualification,
@RegistrationNo,
@MedicalCouncil,
@Gender,
@DateOfBirth,
@Mobile,
@Email,
@Address,
@City,
@Country,
@PostalCode,
@Nationality,
@Languages,
@EmergencyContact,
@ConsultationFee,
@FollowUpFee,
@YearsOfExperience,
@MonthsOfExperience,
@JoiningDate,
@EmploymentType,
@AvailableFrom,
@AvailableTo,
@IsAvailable,
@IsActive,
@Notes,
@CreatedBy,
SYSDATETIME()
)",
new
{
    CompanyId = companyId,
    DoctorCode = doctorCode,

    Doctor.DoctorName,
    Doctor.Title,
    Doctor.DepartmentId,
    Doctor.Specialization,
    Doctor.Qualification,
    Doctor.RegistrationNo,
    Doctor.MedicalCouncil,
    Doctor.Gender,
    Doctor.DateOfBirth,
    Doctor.Mobile,
    Doctor.Email,
    Doctor.Address,
    Doctor.City,
    Doctor.Country,
    Doctor.PostalCode,
    Doctor.Nationality,
    Doctor.Languages,
    Doctor.EmergencyContact,
    Doctor.ConsultationFee,
    Doctor.FollowUpFee,
    Doctor.YearsOfExperience,
    Doctor.MonthsOfExperience,
    Doctor.JoiningDate,
    Doctor.EmploymentType,
    Doctor.AvailableFrom,
    Doctor.AvailableTo,
    Doctor.IsAvailable,
    Doctor.IsActive,
    Doctor.Notes,
    CreatedBy = userId
});

            // ExecuteAsync returns only an affected-row count, so the new DoctorId is read here
            // instead. The lookup uses the company and the sequence-generated code just inserted.
            long doctorId =
                await con.ExecuteScalarAsync<long>(@"

SELECT DoctorId

FROM Doctors

WHERE CompanyId=@CompanyId
AND DoctorCode=@DoctorCode",

                    new
                    {
                        CompanyId = companyId,
                        DoctorCode = doctorCode
                    });

            // The audit entry records the action CREATE on entity DOCTOR with the new id, and its
            // message includes the trimmed name.
            await _logger.LogAudit(
                companyId,
                userId,
                "CREATE",
                "DOCTOR",
                doctorId,
                $"Doctor '{Doctor.DoctorName}' created."
            );

            // TempData survives the redirect, so Index can show the message. Redirecting rather
            // than rendering means a browser refresh does not resubmit the form.
            TempData["Success"] =
                "Doctor created successfully.";

            return RedirectToPage("Index");
        }
    }
}
