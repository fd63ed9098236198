/*
 * Loads one doctor belonging to the signed-in user's company into a bound form and saves edits
 * back to the Doctors table. GET checks the DOCTORS_EDIT permission, reads the CompanyId claim,
 * fills the department and country dropdowns, and fetches the row matched by both DoctorId and
 * CompanyId. POST repeats the permission and claim checks and reloads the dropdowns. It then trims
 * and validates the input and rejects a name, registration number or email already used by another
 * doctor of the same company. Finally it updates the row, writes an audit entry and redirects to
 * the list. Each helper and handler creates its own SqlConnection from the "B2BDB" connection
 * string.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Dapper;
using TalriVan.Services;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Healthcare.Doctors
{
    public class EditModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string for every query on this page.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Asked for DOCTORS_EDIT at the start of both handlers, before any claim or database
        /// access.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Used only after a successful update, to record the audit entry.
        /// </summary>
        private readonly LoggingService _logger;

        /// <summary>
        /// BindProperty without SupportsGet, so the form binds it only on POST; on GET it is filled
        /// from the database instead.
        /// </summary>
        [BindProperty]
        public DoctorInputModel Doctor { get; set; } = new DoctorInputModel();

        /// <summary>
        /// Value holds the item id as text and Text the item name; not bound, so every handler must
        /// reload it before rendering the page.
        /// </summary>
        public List<SelectListItem> Departments { get; set; } = new List<SelectListItem>();

        /// <summary>
        /// Value is CountryCode and Text is CountryName, active countries only; also reloaded on
        /// every request.
        /// </summary>
        public List<SelectListItem> Countries { get; set; } = new List<SelectListItem>();

        public EditModel(
            IConfiguration config,
            PermissionService permissionService,
            LoggingService logger)
        {
            _config = config;
            _permissionService = permissionService;
            _logger = logger;
        }

        // ============================================================
        // GET
        // ============================================================

        public async Task<IActionResult> OnGetAsync(long id)
        {
            // Users without the permission are redirected even when the id does not exist, so the
            // redirect reveals nothing about the record.
            bool hasPermission = await _permissionService.HasPermission(HttpContext, "DOCTORS_EDIT");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // The CompanyId claim scopes every query to one company; without it the user is sent
            // to log in.
            var companyClaim = User.FindFirst("CompanyId");

            if (companyClaim == null)
            {
                return RedirectToPage("/Login");
            }

            // The claim must hold a numeric id, since long.Parse throws on any other text.
            long companyId = long.Parse(companyClaim.Value);

            await LoadDepartments(companyId);

            await LoadCountries();

            using SqlConnection con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            // Filtering on CompanyId as well as DoctorId means an id from another company finds no
            // row, and QueryFirstOrDefaultAsync then returns null. Selected columns map by name
            // onto DoctorInputModel properties.
            Doctor =
                await con.QueryFirstOrDefaultAsync<DoctorInputModel>(
                    @"

SELECT
    DoctorId,
    DoctorCode,
    Title,
    DoctorName,
    DepartmentId,
    Specialization,
    Qualification,
    RegistrationNo,
    MedicalCouncil,
 YearsOfExperience,
MonthsOfExperience,
ConsultationFee,
FollowUpFee,
    EmploymentType,
    Gender,
    DateOfBirth,
    Mobile,
    Email,
    Address,
    City,
    PostalCode,
    Country,
    Nationality,
    Languages,
    EmergencyContact,
    JoiningDate,
    AvailableFrom,
    AvailableTo,
    IsAvailable,
    IsActive,
    Notes
FROM Doctors
WHERE DoctorId=@DoctorId
AND CompanyId=@CompanyId;",
                    new
                    {
                        DoctorId = id,
                        CompanyId = companyId
                    });

            // Unknown id, or a doctor of another company, goes back to the list instead of showing
            // an empty form.
            if (Doctor == null)
            {
                return RedirectToPage("Index");
            }

            return Page();
        }

        // ============================================================
        // LOAD DEPARTMENTS
        // ============================================================

        private async Task LoadDepartments(long companyId)
        {
            using SqlConnection con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            var result =
                await con.QueryAsync<SelectListItem>(
                    @"

SELECT

CAST(I.ItemId AS NVARCHAR(20)) AS Value,

I.ItemName AS Text

FROM Items I

INNER JOIN Categories C
ON I.CategoryId = C.CategoryId

WHERE I.CompanyId=@CompanyId
AND I.IsActive=1
AND C.CategoryName='Department'

ORDER BY I.ItemName",
                    new { CompanyId = companyId });

            Departments = result.ToList();
        }

        // ============================================================
        // LOAD COUNTRIES
        // ============================================================

        private async Task LoadCountries()
        {
            using SqlConnection con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            var result =
                await con.QueryAsync<SelectListItem>(
                    @"

SELECT

CountryCode AS Value,

CountryName AS Text

FROM Countries

WHERE IsActive=1

ORDER BY CountryName");

            Countries = result.ToList();
        }

        // ============================================================
        // POST
        // ============================================================

        public async Task<IActionResult> OnPostAsync()
        {
            // Same checks as GET, but POST also needs the NameIdentifier claim because the user id
            // is written to UpdatedBy and to the audit log.
            bool hasPermission = await _permissionService.HasPermission(HttpContext, "DOCTORS_EDIT");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyClaim = User.FindFirst("CompanyId");
            var userClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier);

            if (companyClaim == null || userClaim == null)
            {
                return RedirectToPage("/Login");
            }

            long companyId = long.Parse(companyClaim.Value);
            // Like the company claim, the user id claim must be numeric.
            long userId = long.Parse(userClaim.Value);

            // The lists are loaded before any validation because every early return Page() below
            // re-renders the form, which needs filled dropdowns.
            await LoadDepartments(companyId);
            await LoadCountries();

            // Annotation failures on Doctor stop here, for example a missing Title or
            // DepartmentId, a length overrun or an out-of-range fee. These checks run on the
            // untrimmed posted values.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            // A null name becomes "", while the other trimmed fields stay null when absent. The
            // trimmed values are what the duplicate checks and the update see.
            Doctor.DoctorName = Doctor.DoctorName?.Trim() ?? "";
            Doctor.Mobile = Doctor.Mobile?.Trim();
            Doctor.Email = Doctor.Email?.Trim();
            Doctor.Specialization = Doctor.Specialization?.Trim();
            Doctor.Qualification = Doctor.Qualification?.Trim();
            Doctor.RegistrationNo = Doctor.RegistrationNo?.Trim();

            // Example: a name of "   " passes the StringLength check, is trimmed to "" above and
            // is rejected here against the name field.
            if (string.IsNullOrWhiteSpace(Doctor.DoctorName))
            {
                ModelState.AddModelError("Doctor.DoctorName", "Doctor Name is required.");
                return Page();
            }

            // Repeats the [Required] rule so a null department can never reach the update.
            if (Doctor.DepartmentId == null)
            {
                ModelState.AddModelError("Doctor.DepartmentId", "Department is required.");
                return Page();
            }

            using SqlConnection con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            // =====================================================
            // DUPLICATE NAME
            // =====================================================

            int exists =
                await con.ExecuteScalarAsync<int>(
                    @"

SELECT COUNT(*)

FROM Doctors

WHERE CompanyId=@CompanyId
AND DoctorName=@DoctorName
AND DoctorId<>@DoctorId",
                    new
                    {
                        CompanyId = companyId,
                        Doctor.DoctorName,
                        Doctor.DoctorId
                    });

            // The DoctorId<>@DoctorId condition lets a doctor keep its own current name; any count
            // above zero means another doctor in the company has this exact trimmed name. The
            // error uses the empty key, so it shows as a page-level message rather than under a
            // field.
            if (exists > 0)
            {
                ModelState.AddModelError("", "Doctor already exists.");

                return Page();
            }

            // =====================================================
            // DUPLICATE REGISTRATION NO
            // =====================================================

            if (!string.IsNullOrWhiteSpace(Doctor.RegistrationNo))
            {
                // Runs only when a registration number was given, so any number of doctors may
                // leave it blank. Whether the comparison ignores case follows the column's
                // collation in SQL Server.
                int regExists =
                    await con.ExecuteScalarAsync<int>(
                        @"

SELECT COUNT(*)

FROM Doctors

WHERE CompanyId=@CompanyId
AND RegistrationNo=@RegistrationNo
AND DoctorId<>@DoctorId",
                        new
                        {
                            CompanyId = companyId,
                            Doctor.RegistrationNo,
                            Doctor.DoctorId
                        });

                // The error is attached to the registration field, and the page re-renders with
                // the dropdowns loaded earlier.
                if (regExists > 0)
                {
                    ModelState.AddModelError("Doctor.RegistrationNo",
                        "Registration Number already exists.");
                    return Page();
                }
            }

            // =====================================================
            // DUPLICATE EMAIL
            // =====================================================

            if (!string.IsNullOrWhiteSpace(Doctor.Email))
            {
                // Same pattern for email: blank emails are never compared, and the doctor's own
                // row is excluded.
                int emailExists =
                    await con.ExecuteScalarAsync<int>(
                        @"

SELECT COUNT(*)

FROM Doctors

WHERE CompanyId=@CompanyId
AND Email=@Email
AND DoctorId<>@DoctorId",
                        new
                        {
                            CompanyId = companyId,
                            Doctor.Email,
                            Doctor.DoctorId
                        });

                if (emailExists > 0)
                {
                    ModelState.AddModelError("Doctor.Email", "Email already exists.");
                    // Returning at the first duplicate means at most one duplicate error is shown
                    // per post.
                    return Page();
                }
            }

            // =====================================================
            // UPDATE
            // =====================================================

            await con.ExecuteAsync(
                @"

UPDATE Doctors

SET

Title               = @Title,
DoctorName          = @DoctorName,
DepartmentId        = @DepartmentId,
Specialization      = @Specialization,
Qualification       = @Qualification,
RegistrationNo      = @RegistrationNo,
MedicalCouncil      = @MedicalCouncil,
Gender              = @Gender,
DateOfBirth         = @DateOfBirth,
Mobile              = @Mobile,
Email               = @Email,
Address             = @Address,
City                = @City,
Country             = @Country,
PostalCode          = @PostalCode,
Nationality         = @Nationality,
Languages           = @Languages,
EmergencyContact    = @EmergencyContact,
ConsultationFee     = @ConsultationFee,
FollowUpFee         = @FollowUpFee,
YearsOfExperience   = @YearsOfExperience,
MonthsOfExperience  = @MonthsOfExperience,
JoiningDate         = @JoiningDate,
EmploymentType      = @EmploymentType,
AvailableFrom       = @AvailableFrom,
AvailableTo         = @AvailableTo,
IsAvailable         = @IsAvailable,
IsActive            = @IsActive,
Notes               = @Notes,

UpdatedBy           = @UpdatedBy,
UpdatedAt           = SYSDATETIME()

WHERE

DoctorId = @DoctorId
AND CompanyId = @CompanyId",
                new
                {
                    CompanyId = companyId,
                    Doctor.DoctorId,
                    Doctor.Title,
                    Doctor.DoctorName,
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
                    UpdatedBy = userId
                });

            // =====================================================
            // AUDIT LOG
            // =====================================================

            await _logger.LogAudit(
                companyId,
                userId,
                "UPDATE",
                "DOCTOR",
                Doctor.DoctorId,
                $"Doctor '{Doctor.DoctorName}' updated.");

            // Reached only after the update and the audit call complete; TempData keeps the
            // message across the redirect to the next request.
            TempData["Success"] = "Doctor updated successfully.";

            return RedirectToPage("Index");
        }

        // ============================================================
        // INPUT MODEL
        // ============================================================

        public class DoctorInputModel
        {
            /// <summary>
            /// Posted back with the form; the duplicate checks exclude it, and the update matches
            /// it together with CompanyId.
            /// </summary>
            public long DoctorId { get; set; }

            /// <summary>
            /// Non-nullable and required, so an empty title fails ModelState before anything is
            /// saved.
            /// </summary>
            [Required]
            public string Title { get; set; }

            public string Gender { get; set; }

            [DataType(DataType.Date)]
            public DateTime? DateOfBirth { get; set; }

            /// <summary>
            /// Nullable so that an unselected dropdown binds null and [Required] reports it,
            /// instead of it silently becoming 0.
            /// </summary>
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
            /// Range 0–99; a null value is not range-checked and is stored as null.
            /// </summary>
            [Range(0, 99)]
            public int? YearsOfExperience { get; set; }

            [Range(0, 99)]
            public int? MonthsOfExperience { get; set; }

            [StringLength(20)]
            public string? Mobile { get; set; }

            /// <summary>
            /// [EmailAddress] lets null through, so an absent email passes validation and skips the
            /// duplicate-email query.
            /// </summary>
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

            /// <summary>
            /// Both fees are capped at 999999.99 and are non-nullable, so they are always written
            /// to the row.
            /// </summary>
            [Range(0, 999999.99)]
            public decimal ConsultationFee { get; set; }

            [Range(0, 999999.99)]
            public decimal FollowUpFee { get; set; }

            public DateTime? JoiningDate { get; set; }

            /// <summary>
            /// Nullable so that either end of the availability window can be left empty.
            /// </summary>
            public TimeSpan? AvailableFrom { get; set; }

            public TimeSpan? AvailableTo { get; set; }

            public string? EmploymentType { get; set; }

            /// <summary>
            /// Non-nullable, so the update always writes an explicit true or false.
            /// </summary>
            public bool IsAvailable { get; set; }

            public bool IsActive { get; set; }

            [StringLength(500)]
            public string? Notes { get; set; }

            /// <summary>
            /// Read on GET but absent from the UPDATE's SET list, so a posted value never changes
            /// the stored code.
            /// </summary>
            public string DoctorCode { get; set; } = "";

            /// <summary>
            /// The length limit applies before trimming, and the "" default keeps the name non-null
            /// when the field is missing from the post.
            /// </summary>
            [StringLength(50)]
            public string DoctorName { get; set; } = "";
        }
    }
}
