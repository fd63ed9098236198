/*
 * Edits one appointment for the company stored in the session, with every query filtered by that
 * company. The GET handler checks login and the APPOINTMENT_EDIT permission, fills the patient and
 * department dropdowns, loads the appointment joined to its patient, and then lists the doctors of
 * its department. A separate GET handler returns doctors for a department as JSON, so the doctor
 * list can follow a department change on the page. The POST handler repeats the session and
 * permission checks and reloads the dropdowns so that any `return Page()` can re-render. It then
 * trims the text fields and runs validations in a fixed order, stopping at the first failure,
 * before updating the row and redirecting to Index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Healthcare.Patients.Appointments
{
    /// <summary>
    /// Holds the bound input model and the three dropdown lists. Razor Pages creates a page model
    /// per request, so each handler must rebuild the lists it renders.
    /// </summary>
    public class EditModel : PageModel
    {
        /// <summary>
        /// Only used to read the "B2BDB" connection string. Each loader and handler opens its own
        /// connection from it.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Checked with the code "APPOINTMENT_EDIT" in both OnGetAsync and OnPostAsync, after the
        /// session check.
        /// </summary>
        private readonly PermissionService _permissionService;

        public EditModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// A plain BindProperty is filled from the form on POST only. On GET it is replaced by the
        /// database row.
        /// </summary>
        [BindProperty]
        public AppointmentInputModel Appointment { get; set; } = new();

        /// <summary>
        /// Each item carries the id cast to text as Value and a display label as Text, matching the
        /// column aliases in the loader queries.
        /// </summary>
        public List<SelectListItem> Patients { get; set; } = new();
        public List<SelectListItem> Departments { get; set; } = new();
        public List<SelectListItem> Doctors { get; set; } = new();

        // =========================================================
        // PAGE LOAD
        // =========================================================
        public async Task<IActionResult> OnGetAsync(long id)
        {
            // A missing CompanyId in the session is treated as not logged in. This check runs
            // before the permission check, so an anonymous user goes to Login rather than
            // AccessDenied.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "APPOINTMENT_EDIT");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            // Dapper opens the closed connection for the query and closes it afterwards, so no
            // explicit Open call is needed.
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // The dropdowns are filled before the appointment lookup, so these queries run even
            // when the result turns out to be NotFound.
            await LoadPatients(companyId.Value);
            await LoadDepartments(companyId.Value);

            // The INNER JOIN and the CompanyId filter mean that an id from another company, or an
            // appointment whose patient row is missing, returns no row. PatientName joins the
            // first and last names with one space; a null LastName leaves the first name followed
            // by a trailing space.
            var data = await con.QueryFirstOrDefaultAsync<
                AppointmentInputModel>(@"

SELECT

A.AppointmentId,
A.AppointmentNo,
A.AppointmentDate,
A.AppointmentTime,
A.PatientId,

P.FirstName + ' ' + ISNULL(P.LastName,'') AS PatientName,
P.Gender,
P.DateOfBirth,
P.MobileNo,

A.DepartmentId,
A.DoctorId,
A.VisitType,
A.AppointmentType,
A.Priority,
A.Status,
A.TokenNo,
A.Reason,
A.Symptoms,
A.Notes

FROM Appointments A

INNER JOIN Patients P
ON A.PatientId = P.PatientId

WHERE
A.AppointmentId = @AppointmentId
AND A.CompanyId = @CompanyId

",
                new
                {
                    AppointmentId = id,
                    CompanyId = companyId.Value
                });

            Appointment = data;

            // No matching row for this company gives a 404 rather than an empty form.
            if (Appointment == null)
                return NotFound();

            // Uses the appointment's stored department. If that is null, LoadDoctors applies no
            // department filter and lists every active doctor of the company.
            await LoadDoctors(
                companyId.Value,
                Appointment.DepartmentId);

            return Page();
        }

        // =========================================================
        // LOAD PATIENTS
        // =========================================================
        private async Task LoadPatients(long companyId)
        {
            // Lists only active patients. The Text label is built as "PatientCode - FirstName
            // LastName", with ISNULL keeping a null LastName from nulling the whole label.
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var patients = await con.QueryAsync<SelectListItem>(@"

SELECT

CAST(PatientId AS NVARCHAR(20)) AS Value,

PatientCode + ' - ' + FirstName + ' ' +
ISNULL(LastName,'') AS Text

FROM Patients

WHERE CompanyId=@CompanyId
AND IsActive=1

ORDER BY FirstName, LastName

",
                new { CompanyId = companyId });

            Patients = patients.ToList();
        }

        // =========================================================
        // LOAD DEPARTMENTS
        // =========================================================
        private async Task LoadDepartments(long companyId)
        {
            // Departments are not a table of their own. They are active Items rows whose Category
            // is named 'Department', ordered by name.
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var depts = await con.QueryAsync<SelectListItem>(@"

SELECT

CAST(I.ItemId AS NVARCHAR(20)) AS Value,

I.ItemName AS Text

FROM Items I

INNER JOIN Categories C
ON I.CategoryId = C.CategoryId

WHERE I.CompanyId=@CompanyId
AND C.CategoryName='Department'
AND I.IsActive=1

ORDER BY I.ItemName

",
                new { CompanyId = companyId });

            Departments = depts.ToList();
        }

        // =========================================================
        // LOAD DOCTORS
        // =========================================================
        private async Task LoadDoctors(
            long companyId,
            long? departmentId = null)
        {
            // Builds the SQL by appending clauses, so the optional department filter lands before
            // ORDER BY. For departmentId 5 the text ends with "IsActive=1 AND
            // DepartmentId=@DepartmentId ORDER BY DoctorName".
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            var query = @"

SELECT

CAST(DoctorId AS NVARCHAR(20)) AS Value,

DoctorName AS Text

FROM Doctors

WHERE CompanyId=@CompanyId
AND IsActive=1
";

            // Without a department, doctors of every department are returned.
            if (departmentId.HasValue)
            {
                query += " AND DepartmentId=@DepartmentId";
            }

            query += " ORDER BY DoctorName";

            var doctors = await con.QueryAsync<SelectListItem>(
                query,
                new
                {
                    CompanyId = companyId,
                    DepartmentId = departmentId
                });

            Doctors = doctors.ToList();
        }
        // =========================================================
        // AJAX - GET DOCTORS BY DEPARTMENT
        // =========================================================
        public async Task<JsonResult> OnGetDoctorsAsync(long departmentId)
        {
            // Reached by the Razor Pages handler name "Doctors". When the session has no
            // CompanyId, the parameter is null and CompanyId=NULL matches no rows, so an empty
            // JSON array comes back.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // Queries into dynamic rows. The projection below gives fixed lower-camel-case names,
            // doctorId and doctorName, for the page script to read.
            var doctors = await con.QueryAsync(@"

SELECT

DoctorId,

DoctorName

FROM Doctors

WHERE CompanyId=@CompanyId
AND DepartmentId=@DepartmentId
AND IsActive=1

ORDER BY DoctorName

",
                new
                {
                    CompanyId = companyId,
                    DepartmentId = departmentId
                });

            return new JsonResult(
                doctors.Select(d => new
                {
                    doctorId = d.DoctorId,
                    doctorName = d.DoctorName
                }));
        }

        // =========================================================
        // UPDATE APPOINTMENT
        // =========================================================
        public async Task<IActionResult> OnPostAsync()
        {
            // Both ids must be present: CompanyId scopes every query and UserId is written to
            // UpdatedBy.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            var userId =
                HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "APPOINTMENT_EDIT");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            // =========================================================
            // RELOAD DROPDOWNS
            // =========================================================

            await LoadPatients(companyId.Value);
            // The lists are refilled before any validation, so every `return Page()` below renders
            // with options available.
            await LoadDepartments(companyId.Value);

            // Unlike GET, a missing department here yields an empty doctor list rather than all
            // doctors.
            if (Appointment.DepartmentId.HasValue)
            {
                await LoadDoctors(
                    companyId.Value,
                    Appointment.DepartmentId);
            }
            else
            {
                Doctors = new List<SelectListItem>();
            }

            // =========================================================
            // CLEAN TEXT VALUES
            // =========================================================

            Appointment.VisitType =
                Appointment.VisitType?.Trim() ?? "";

            // The four required codes become an empty string when null. Later checks then compare
            // against "" instead of null, and an empty value fails the list checks below.
            Appointment.AppointmentType =
                Appointment.AppointmentType?.Trim() ?? "";

            Appointment.Priority =
                Appointment.Priority?.Trim() ?? "";

            Appointment.Status =
                Appointment.Status?.Trim() ?? "";

            // The optional texts stay null when absent, so the update writes NULL. Whitespace-only
            // input becomes an empty string.
            Appointment.Reason =
                Appointment.Reason?.Trim();

            Appointment.Symptoms =
                Appointment.Symptoms?.Trim();

            Appointment.Notes =
                Appointment.Notes?.Trim();

            // =========================================================
            // MODEL VALIDATION
            // =========================================================

            if (!ModelState.IsValid)
                return Page();

            // =========================================================
            // BASIC ID CHECK
            // =========================================================

            if (Appointment.AppointmentId <= 0)
            {
                // The id comes from the posted model, not the route. A missing or zero value is
                // rejected before any database work.
                ModelState.AddModelError(
                    "",
                    "Invalid appointment.");

                return Page();
            }

            // =========================================================
            // DATE VALIDATION
            // =========================================================

            if (Appointment.AppointmentDate.Date < DateTime.Today)
            {
                // Compares against the server's local date. A date of yesterday fails; today
                // passes and goes on to the time check.
                ModelState.AddModelError(
                    "Appointment.AppointmentDate",
                    "Appointment date cannot be in the past.");

                return Page();
            }

            // =========================================================
            // TIME VALIDATION
            // =========================================================

            if (Appointment.AppointmentTime == TimeSpan.Zero)
            {
                // A TimeSpan cannot be null, so an unset time binds as zero and Required never
                // catches it. Zero is treated as missing, which also rejects exactly 00:00.
                ModelState.AddModelError(
                    "Appointment.AppointmentTime",
                    "Appointment time is required.");

                return Page();
            }

            // =========================================================
            // PAST TIME VALIDATION
            // Applies to today's date only
            // =========================================================

            if (
                Appointment.AppointmentDate.Date == DateTime.Today)
            {
                // Only for today. With a time of 09:30 and a current time of 10:00, the combined
                // 09:30 is not after now and is rejected; a value equal to now is rejected too.
                var selectedDateTime =
                    Appointment.AppointmentDate.Date
                    + Appointment.AppointmentTime;

                if (selectedDateTime <= DateTime.Now)
                {
                    ModelState.AddModelError(
                        "Appointment.AppointmentTime",
                        "Appointment time must be in the future.");

                    return Page();
                }
            }

            // =========================================================
            // VISIT TYPE VALIDATION
            // =========================================================

            string[] visitTypes =
            {
                "New",
                "Follow-up",
                "Review"
            };

            // The match ignores case, so "follow-up" passes. It is stored as typed, not normalised
            // to the listed spelling.
            if (!visitTypes.Contains(
                Appointment.VisitType,
                StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    "Appointment.VisitType",
                    "Please select a valid visit type.");

                return Page();
            }

            // =========================================================
            // PRIORITY VALIDATION
            // =========================================================

            string[] priorities =
            {
                "Normal",
                "Urgent",
                "Emergency"
            };

            // Uses the same case-insensitive match as visit type, against Normal, Urgent and
            // Emergency.
            if (!priorities.Contains(
                Appointment.Priority,
                StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    "Appointment.Priority",
                    "Please select a valid priority.");

                return Page();
            }

            // One connection serves the remaining lookups and the update, all running in sequence.
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // =========================================================
            // LOAD EXISTING APPOINTMENT
            // =========================================================

            var existing =
                await con.QueryFirstOrDefaultAsync(@"

SELECT
    AppointmentId,
    AppointmentNo,
    PatientId,
    DepartmentId,
    DoctorId,
    Status

FROM Appointments

WHERE AppointmentId = @AppointmentId
  AND CompanyId = @CompanyId

",
                    new
                    {
                        Appointment.AppointmentId,
                        CompanyId = companyId.Value
                    });

            // Null means the posted id does not exist under this company, so an id from another
            // company is refused here.
            if (existing == null)
            {
                ModelState.AddModelError(
                    "",
                    "Appointment not found.");

                return Page();
            }

            // =========================================================
            // VALIDATE PATIENT
            // =========================================================

            if (Appointment.PatientId <= 0)
            {
                // RequiredAttribute on a long accepts 0, so this explicit check is what rejects an
                // unselected patient.
                ModelState.AddModelError(
                    "Appointment.PatientId",
                    "Please select a patient.");

                return Page();
            }

            // Loaded by id and company. Only the null result and IsActive are used in the checks
            // that follow.
            var patient =
                await con.QueryFirstOrDefaultAsync(@"

SELECT
    PatientId,
    Gender,
    DateOfBirth,
    MobileNo,
    IsActive

FROM Patients

WHERE PatientId = @PatientId
  AND CompanyId = @CompanyId

",
                    new
                    {
                        Appointment.PatientId,
                        CompanyId = companyId.Value
                    });

            if (patient == null)
            {
                ModelState.AddModelError(
                    "Appointment.PatientId",
                    "Selected patient is invalid.");

                return Page();
            }

            // IsActive arrives through a dynamic row and is cast to bool. An inactive patient
            // cannot be assigned, even if the appointment already had them.
            if (!(bool)patient.IsActive)
            {
                ModelState.AddModelError(
                    "Appointment.PatientId",
                    "Selected patient is inactive.");

                return Page();
            }

            // =========================================================
            // VALIDATE DEPARTMENT
            // =========================================================

            if (Appointment.DepartmentId == null)
            {
                // Repeats the Required rule as a server check. It is also needed for the
                // department and doctor queries below, which expect a value.
                ModelState.AddModelError(
                    "Appointment.DepartmentId",
                    "Please select a department.");

                return Page();
            }

            // Counts matching rows instead of fetching one. The department must be an active Item
            // of this company in the 'Department' category, mirroring LoadDepartments.
            var deptExists =
                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Items I

INNER JOIN Categories C
    ON I.CategoryId = C.CategoryId

WHERE I.ItemId = @DepartmentId

  AND I.CompanyId = @CompanyId

  AND I.IsActive = 1

  AND C.CategoryName = 'Department'

",
                    new
                    {
                        Appointment.DepartmentId,
                        CompanyId = companyId.Value
                    });

            if (deptExists == 0)
            {
                ModelState.AddModelError(
                    "Appointment.DepartmentId",
                    "Selected department is invalid.");

                return Page();
            }

            // =========================================================
            // VALIDATE DOCTOR
            // =========================================================

            if (Appointment.DoctorId == null)
            {
                ModelState.AddModelError(
                    "Appointment.DoctorId",
                    "Please select a doctor.");

                return Page();
            }

            // The doctor must be active, belong to this company and also belong to the chosen
            // department. An otherwise valid doctor from another department gives 0.
            var doctorExists =
                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Doctors

WHERE DoctorId = @DoctorId

  AND CompanyId = @CompanyId

  AND DepartmentId = @DepartmentId

  AND IsActive = 1

",
                    new
                    {
                        Appointment.DoctorId,
                        Appointment.DepartmentId,
                        CompanyId = companyId.Value
                    });

            if (doctorExists == 0)
            {
                ModelState.AddModelError(
                    "Appointment.DoctorId",
                    "Selected doctor is invalid for the selected department.");

                return Page();
            }

            // =========================================================
            // DOCTOR DOUBLE BOOKING CHECK
            // =========================================================

            var doctorConflict =
                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Appointments

WHERE CompanyId = @CompanyId

  AND AppointmentId <> @AppointmentId

  AND AppointmentDate = @AppointmentDate

  AND AppointmentTime = @AppointmentTime

  AND DoctorId = @DoctorId

",
                    new
                    {
                        CompanyId = companyId.Value,
                        Appointment.AppointmentId,
                        Appointment.AppointmentDate,
                        Appointment.AppointmentTime,
                        Appointment.DoctorId
                    });

            // Excludes the appointment being edited, so saving without changing the slot does not
            // collide with itself. Only an exact date and time match counts, so 10:00 and 10:15 do
            // not conflict. Any other row counts regardless of its Status.
            if (doctorConflict > 0)
            {
                ModelState.AddModelError(
                    "",
                    "Doctor already has another appointment at the selected date and time.");

                return Page();
            }

            // =========================================================
            // UPDATE APPOINTMENT
            // =========================================================

            await con.ExecuteAsync(@"

UPDATE Appointments

SET

    AppointmentDate = @AppointmentDate,

    AppointmentTime = @AppointmentTime,

    PatientId = @PatientId,

    DepartmentId = @DepartmentId,

    DoctorId = @DoctorId,

    VisitType = @VisitType,

    AppointmentType = @AppointmentType,

    Priority = @Priority,

    Status = @Status,

    TokenNo = @TokenNo,

    Reason = @Reason,

    Symptoms = @Symptoms,

    Notes = @Notes,

    UpdatedBy = @UpdatedBy,

    UpdatedAt = SYSDATETIME()

WHERE AppointmentId = @AppointmentId

  AND CompanyId = @CompanyId

",
                new
                {
                    CompanyId = companyId.Value,

                    Appointment.AppointmentId,
                    Appointment.AppointmentDate,
                    Appointment.AppointmentTime,

                    Appointment.PatientId,
                    Appointment.DepartmentId,
                    Appointment.DoctorId,

                    Appointment.VisitType,
                    Appointment.AppointmentType,
                    Appointment.Priority,
                    Appointment.Status,

                    Appointment.TokenNo,
                    Appointment.Reason,
                    Appointment.Symptoms,
                    Appointment.Notes,

                    UpdatedBy = userId.Value
                });

            // TempData survives the redirect, so the Index page can show the message on its next
            // request.
            TempData["Success"] =
                "Appointment updated successfully.";

            // A relative page name resolves to the Index page in this folder.
            return RedirectToPage("Index");
        }

        // =========================================================
        // VIEW MODEL
        // =========================================================
        public class AppointmentInputModel
        {
            /// <summary>
            /// Has no validation attributes, so a missing value binds as 0 and is caught by the id
            /// check in OnPostAsync.
            /// </summary>
            public long AppointmentId { get; set; }

            /// <summary>
            /// Read by GET for display only. The update never writes it.
            /// </summary>
            [Display(Name = "Appointment No")]
            public string? AppointmentNo { get; set; }

            /// <summary>
            /// A non-nullable DateTime is never null after binding, so the date rules in
            /// OnPostAsync do the real checking.
            /// </summary>
            [Required(ErrorMessage =
    "Appointment Date is required.")]

            [DataType(DataType.Date)]

            [Display(Name = "Appointment Date")]
            public DateTime AppointmentDate { get; set; }

            // -----------------------------------------------------
            // Appointment Time
            // -----------------------------------------------------

            [Required(ErrorMessage =
    "Appointment Time is required.")]

            [Display(Name = "Appointment Time")]
            public TimeSpan AppointmentTime { get; set; }

            /// <summary>
            /// Required has no effect on 0 for a long; see the PatientId check in OnPostAsync.
            /// </summary>
            [Required]
            public long PatientId { get; set; }

            /// <summary>
            /// PatientName, Gender, DateOfBirth and MobileNo come from the patient join on GET for
            /// display. The update statement does not write them.
            /// </summary>
            public string? PatientName { get; set; }

            public string? Gender { get; set; }

            [DataType(DataType.Date)]
            public DateTime? DateOfBirth { get; set; }

            public string? MobileNo { get; set; }

            /// <summary>
            /// Nullable so an empty selection binds as null and Required can report it. OnPostAsync
            /// checks for null again before querying.
            /// </summary>
            [Required(ErrorMessage =
            "Please select Department.")]
            public long? DepartmentId { get; set; }

            /// <summary>
            /// Follows the same nullable-plus-Required pattern as DepartmentId.
            /// </summary>
            [Required(ErrorMessage =
            "Please select Doctor.")]
            public long? DoctorId { get; set; }

            /// <summary>
            /// Required rejects an empty string by default, so the "" initial value fails model
            /// validation unless a value is posted.
            /// </summary>
            [Required]
            [Display(Name = "Visit Type")]
            public string VisitType { get; set; } = "";

            [Required]
            [Display(Name = "Appointment Type")]
            public string AppointmentType { get; set; } = "";

            /// <summary>
            /// Also restricted to Normal, Urgent or Emergency by the check in OnPostAsync.
            /// </summary>
            [Required]
            public string Priority { get; set; } = "";

            /// <summary>
            /// Only Required applies here; no list check is made on Status in OnPostAsync.
            /// </summary>
            [Required]
            public string Status { get; set; } = "";

            /// <summary>
            /// Optional and written to the row exactly as posted, including null.
            /// </summary>
            public int? TokenNo { get; set; }

            /// <summary>
            /// The length limits are checked during binding on the posted value, before OnPostAsync
            /// trims it.
            /// </summary>
            [StringLength(100,
                ErrorMessage =
                "Reason for Visit cannot exceed 100 characters.")]
            public string? Reason { get; set; }

            [StringLength(500,
                ErrorMessage =
                "Symptoms cannot exceed 500 characters.")]
            public string? Symptoms { get; set; }

            [StringLength(500,
                ErrorMessage =
                "Notes cannot exceed 500 characters.")]
            public string? Notes { get; set; }
        }
    }
}
