/*
 * Serves a Razor page for booking a patient appointment, scoped to the CompanyId and UserId held
 * in session and gated by the APPOINTMENT_CREATE permission. A GET loads the patient and
 * department dropdowns and sets form defaults. Two JSON handlers, one returning patient details
 * and one returning the doctors of a department, let the form fill itself as the user picks
 * values. The POST reloads the dropdowns, trims the input, and runs a fixed chain of checks. The
 * first failing check returns the page with that one error. If every check passes, it takes an
 * appointment number from a database sequence, inserts the row and redirects to Index.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Dapper;
using Microsoft.Data.SqlClient;
using TalriVan.Services;
using System.ComponentModel.DataAnnotations;
using TalriVan.Pages;

namespace TalriVan.Pages.Healthcare.Patients.Appointments
{
    /// <summary>
    /// Configuration and the permission service arrive through the primary constructor and are
    /// copied into readonly fields.
    /// </summary>
    public class CreateModel(
    IConfiguration config,
    PermissionService permissionService) : PageModel
    {
        /// <summary>
        /// The "B2BDB" connection string is read from here each time any handler or loader opens a
        /// connection.
        /// </summary>
        private readonly IConfiguration _config = config;
        /// <summary>
        /// Asked by every handler before any data is read or written, including the JSON handlers.
        /// </summary>
        private readonly PermissionService _permissionService = permissionService;

        // =========================================================
        [BindProperty]
        public AppointmentInputModel Appointment { get; set; } = new();

        /// <summary>
        /// Option lists for the form; each Value holds a numeric id as text, which model binding
        /// converts back into the long? ids of the input model.
        /// </summary>
        public List<SelectListItem> Patients { get; set; } = [];
        public List<SelectListItem> Departments { get; set; } = [];
        /// <summary>
        /// Empty after a GET and filled on a POST only when a department was posted; between those,
        /// the page gets doctors from OnGetDoctorsAsync.
        /// </summary>
        public List<SelectListItem> Doctors { get; set; } = [];

        // =========================================================
        // GET
        public async Task<IActionResult> OnGetAsync()
        {
            // The session stores the company as an int, which is widened to long when passed to
            // the loaders.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // Missing session is checked first, so an anonymous request goes to Login rather than
            // AccessDenied.
            if (!await _permissionService.HasPermission(HttpContext, "APPOINTMENT_CREATE"))
            {
                return RedirectToPage("/AccessDenied");
            }

            await LoadPatients(companyId.Value);
            await LoadDepartments(companyId.Value);

            // Left empty because no department is chosen yet.
            Doctors = [];

            // Form defaults; the date is today with a zero time part, so the past-date check on
            // POST accepts it.
            Appointment.AppointmentDate = DateTime.Today;

            Appointment.Status = "Booked";
            Appointment.Priority = "Normal";
            Appointment.VisitType = "New";

            return Page();
        }

        // =========================================================

        private async Task LoadPatients(long companyId)
        {
            // Each loader opens its own connection, which is disposed when the method returns.
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // Dapper maps the Value and Text columns onto SelectListItem by name, so a row reads
            // as "code - first last". Codes are sorted descending, so the highest codes come
            // first.
            var data = await con.QueryAsync<SelectListItem>(@"

SELECT

    CAST(PatientId AS NVARCHAR(20)) AS Value,

    PatientCode
        + ' - '
        + FirstName
        + ' '
        + LastName AS Text

FROM Patients

WHERE CompanyId = @CompanyId

AND IsActive = 1

ORDER BY PatientCode desc

", new { CompanyId = companyId });

            Patients = [.. data];
        }

        // =========================================================

        private async Task LoadDepartments(long companyId)
        {
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // Departments are not a table of their own: they are rows of Items whose category is
            // named 'Department', and Value carries the ItemId that DepartmentId refers to.
            var data = await con.QueryAsync<SelectListItem>(@"

SELECT

    CAST(I.ItemId AS NVARCHAR(20)) AS Value,

    I.ItemName AS Text

FROM Items I

INNER JOIN Categories C
    ON I.CategoryId = C.CategoryId

WHERE I.CompanyId = @CompanyId

AND C.CategoryName = 'Department'

AND I.IsActive = 1

ORDER BY
    I.ItemName

", new
            {
                CompanyId = companyId
            });

            Departments = [.. data];
        }

        // =========================================================

 private async Task LoadDoctors(
    long companyId,
    long? departmentId = null)
{
    using var con = new SqlConnection(
        _config.GetConnectionString("B2BDB")
    );

    string sql = @"

SELECT

    CAST(DoctorId AS NVARCHAR(20)) AS Value,

    DoctorName AS Text

FROM Doctors

WHERE CompanyId = @CompanyId

AND IsActive = 1
";

    // With departmentId = 7 the query gains "AND DepartmentId = @DepartmentId"; with null it lists
    // every active doctor of the company. ORDER BY is appended last in both cases.
    if (departmentId.HasValue)
    {
        sql += @"

AND DepartmentId = @DepartmentId
";
    }

    sql += @"

ORDER BY
    DoctorName
";

    // DepartmentId is always sent as a parameter, even when null and absent from the SQL text.
    var data = await con.QueryAsync<SelectListItem>(
        sql,
        new
        {
            CompanyId = companyId,
            DepartmentId = departmentId
        });

    Doctors = [.. data];
}

        // =========================================================

        public async Task<JsonResult> OnGetPatientAsync(
    long patientId)
{
    // Called through the Razor Pages handler convention with handler=Patient. It returns null
    // instead of redirecting, so the calling script only has to test for null.
    var companyId = HttpContext.Session.GetInt32("CompanyId");

    if (companyId == null)
    {
        return new JsonResult(null);
    }

    if (!await _permissionService.HasPermission(
        HttpContext,
        "APPOINTMENT_CREATE"))
    {
        return new JsonResult(null);
    }

    using var con = new SqlConnection(
        _config.GetConnectionString("B2BDB")
    );

    // OUTER APPLY keeps the patient row when no country matches; PhoneCode is then null. The
    // country may be stored as either a code or a name, and the lookup takes one matching row.
    var data = await con.QueryFirstOrDefaultAsync(@"

SELECT
    P.PatientId,
    P.Gender,
    P.DateOfBirth,
    P.MobileNo,
    C.PhoneCode
FROM Patients P
OUTER APPLY
(
    SELECT TOP 1
        PhoneCode
    FROM Countries
    WHERE CountryCode = P.Country
       OR CountryName = P.Country
) C
WHERE P.PatientId = @PatientId
  AND P.CompanyId = @CompanyId
  AND P.IsActive = 1

", new
    {
        PatientId = patientId,
        CompanyId = companyId.Value
    });

    // Also reached when the patient belongs to another company or is inactive, because both
    // conditions are in the WHERE clause.
    if (data == null)
    {
        return new JsonResult(null);
    }

    // The date of birth is formatted as yyyy-MM-dd so it can feed a date input directly, and it is
    // an empty string when unknown. The JSON property names are camelCase.
    return new JsonResult(new
    {
        gender = data.Gender,

        dob =
            data.DateOfBirth != null
                ? ((DateTime)data.DateOfBirth)
                    .ToString("yyyy-MM-dd")
                : "",

        mobile = data.MobileNo,

        phoneCode = data.PhoneCode
    });
}

        public async Task<JsonResult> OnGetDoctorsAsync(
    long departmentId)
{
    // Called with handler=Doctors. Every failure path returns an empty array, so the client can
    // always iterate the result.
    var companyId =
        HttpContext.Session.GetInt32("CompanyId");

    if (companyId == null)
    {
        return new JsonResult(Array.Empty<object>());
    }

    if (!await _permissionService.HasPermission(
        HttpContext,
        "APPOINTMENT_CREATE"))
    {
        return new JsonResult(Array.Empty<object>());
    }

    using var con = new SqlConnection(
        _config.GetConnectionString("B2BDB"));

    // Confirms that the id is an active department of this company before any doctors are listed.
    // An unknown id or another company's id yields an empty list.
    var department = await con.QueryFirstOrDefaultAsync<dynamic>(@"

SELECT
    I.ItemId,
    I.ItemName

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
            DepartmentId = departmentId,
            CompanyId = companyId.Value
        });

    if (department == null)
    {
        return new JsonResult(Array.Empty<object>());
    }

    // The joins repeat the department conditions, so a doctor is listed only while the department
    // row is active and still in the 'Department' category.
    var data = await con.QueryAsync<dynamic>(@"

SELECT
    D.DoctorId,
    D.DoctorName

FROM Doctors D

INNER JOIN Items I
    ON I.ItemId = D.DepartmentId

INNER JOIN Categories C
    ON C.CategoryId = I.CategoryId

WHERE D.CompanyId = @CompanyId

  AND D.DepartmentId = @DepartmentId

  AND D.IsActive = 1

  AND I.IsActive = 1

  AND C.CategoryName = 'Department'

ORDER BY
    D.DoctorName

",
        new
        {
            CompanyId = companyId.Value,
            DepartmentId = departmentId
        });

    return new JsonResult(
        data.Select(d => new
        {
            doctorId = d.DoctorId,
            doctorName = d.DoctorName
        })
    );
}


        // =========================================================
        // POST

        public async Task<IActionResult> OnPostAsync()
        {
            // Creating needs UserId as well, since it is stored as CreatedBy.
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
            {
                return RedirectToPage("/Login");
            }

            if (!await _permissionService.HasPermission(HttpContext, "APPOINTMENT_CREATE"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // The dropdowns are loaded before any validation because every Page() return below
            // re-renders the form and needs these lists.
            await LoadPatients(companyId.Value);
            await LoadDepartments(companyId.Value);

            // Important: reload doctors if department was selected
            if (Appointment.DepartmentId.HasValue)
            {
                // Doctors are reloaded for the posted department, so the doctor dropdown still has
                // options when the form comes back with an error.
                await LoadDoctors(companyId.Value, Appointment.DepartmentId);
            }
            else
            {
                Doctors = [];
            }

            // =====================================================
            // NORMALIZE INPUTS

            Appointment.VisitType = Appointment.VisitType?.Trim() ?? "";
            // ModelState was filled during model binding, before this trimming. The trimmed
            // values, including "" for a null, are judged by the explicit list checks further
            // down.
            Appointment.AppointmentType = Appointment.AppointmentType?.Trim() ?? "";
            Appointment.Priority = Appointment.Priority?.Trim() ?? "";
            Appointment.Status = Appointment.Status?.Trim() ?? "";

            // Optional text stays null when absent rather than becoming an empty string.
            Appointment.Reason = Appointment.Reason?.Trim();
            Appointment.Symptoms = Appointment.Symptoms?.Trim();
            Appointment.Notes = Appointment.Notes?.Trim();

            // =====================================================
            // MODEL VALIDATION

            if (!ModelState.IsValid)
            {
                // Binding and attribute errors, such as an over-long Notes, stop the request here
                // before any database check runs.
                return Page();
            }

            // =====================================================
            // PAST DATE VALIDATION

            if (Appointment.AppointmentDate.Date < DateTime.Today)
            {
                // The key names the bound property, so the message appears beside the date field.
                ModelState.AddModelError(
                    "Appointment.AppointmentDate",
                    "Appointment date cannot be in the past."
                );

                return Page();
            }

            // =====================================================
            // APPOINTMENT TIME REQUIRED

            if (!Appointment.AppointmentTime.HasValue)
            {
                ModelState.AddModelError(
                    "Appointment.AppointmentTime",
                    "Appointment time is required."
                );

                return Page();
            }

            // =====================================================
            // PAST TIME VALIDATION (same day only)

            if (Appointment.AppointmentDate.Date == DateTime.Today)
            {
                // Only a booking for today compares against the clock. For example, today plus
                // 09:30 is rejected when the time is now 09:30:00 or later, because the test is
                // <=.
                var selectedDateTime =
                Appointment.AppointmentDate.Date +
                Appointment.AppointmentTime.Value;

                if (selectedDateTime <= DateTime.Now)
                {
                    ModelState.AddModelError(
                        "Appointment.AppointmentTime",
                        "Appointment time must be in the future."
                    );

                    return Page();
                }
            }

            // =====================================================
            // VISIT TYPE VALIDATION

            var validVisitTypes = new[]
            {
                "New",
                "Follow-up",
                "Review"
            };

            // The comparison ignores case, so "follow-up" passes and is stored as typed.
            if (!validVisitTypes.Contains(
                Appointment.VisitType,
                StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    "Appointment.VisitType",
                    "Please select a valid visit type."
                );

                return Page();
            }

            // =====================================================
            // APPOINTMENT TYPE VALIDATION

            var validAppointmentTypes = new[]
            {
                "Walk-In",
                "Online",
                "Phone",
                "Referral"
            };

            if (!validAppointmentTypes.Contains(
                Appointment.AppointmentType,
                StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    "Appointment.AppointmentType",
                    "Please select a valid appointment type."
                );

                return Page();
            }

            // =====================================================
            // PRIORITY VALIDATION

            var validPriorities = new[]
            {
                "Normal",
                "Urgent",
                "Emergency"
            };

            if (!validPriorities.Contains(
                Appointment.Priority,
                StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    "Appointment.Priority",
                    "Please select a valid priority."
                );

                return Page();
            }

            // A single connection serves all of the remaining queries and the insert.
            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // =====================================================
            // PATIENT REQUIRED

            if (!Appointment.PatientId.HasValue)
            {
                ModelState.AddModelError(
                    "Appointment.PatientId",
                    "Please select a patient."
                );

                return Page();
            }

            // The patient is looked up without an IsActive filter, so an inactive patient gets its
            // own message instead of "invalid".
            var patient = await con.QueryFirstOrDefaultAsync<dynamic>(@"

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
        PatientId = Appointment.PatientId.Value,
        CompanyId = companyId.Value
    });

            if (patient == null)
            {
                ModelState.AddModelError(
                    "Appointment.PatientId",
                    "Selected patient is invalid."
                );

                return Page();
            }

            // IsActive comes back as a dynamic value and is cast to bool.
            if (!(bool)patient.IsActive)
            {
                ModelState.AddModelError(
                    "Appointment.PatientId",
                    "Selected patient is inactive."
                );

                return Page();
            }

            // =====================================================
            // DEPARTMENT REQUIRED

            if (!Appointment.DepartmentId.HasValue)
            {
                ModelState.AddModelError(
                    "Appointment.DepartmentId",
                    "Please select a department."
                );

                return Page();
            }

            // These are the same department conditions that OnGetDoctorsAsync applies, which keeps
            // the POST consistent with what the dropdown offered.
            var departmentExists = await con.ExecuteScalarAsync<int>(@"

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
                DepartmentId = Appointment.DepartmentId.Value,
                CompanyId = companyId.Value
            });

            if (departmentExists == 0)
            {
                ModelState.AddModelError(
                    "Appointment.DepartmentId",
                    "Selected department is invalid."
                );

                return Page();
            }

            // =====================================================
            // DOCTOR REQUIRED

            if (!Appointment.DoctorId.HasValue)
            {
                ModelState.AddModelError(
                    "Appointment.DoctorId",
                    "Please select a doctor."
                );

                return Page();
            }

            // =====================================================
            // DOCTOR MUST BELONG TO SELECTED DEPARTMENT

            var doctorExists = await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Doctors

WHERE DoctorId = @DoctorId

AND CompanyId = @CompanyId

AND DepartmentId = @DepartmentId

AND IsActive = 1

",
            new
            {
                DoctorId = Appointment.DoctorId.Value,
                DepartmentId = Appointment.DepartmentId.Value,
                CompanyId = companyId.Value
            });

            // The doctor must be active and belong to the posted department. A doctor id left over
            // from a different department selection fails here.
            if (doctorExists == 0)
            {
                ModelState.AddModelError(
                    "Appointment.DoctorId",
                    "Selected doctor is invalid for the selected department."
                );

                return Page();
            }

            // =====================================================
            // DOCTOR DATE TIME CONFLICT CHECK

            var conflict = await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)

FROM Appointments

WHERE CompanyId = @CompanyId

AND AppointmentDate = @AppointmentDate

AND AppointmentTime = @AppointmentTime

AND DoctorId = @DoctorId

",
    new
    {
        CompanyId = companyId.Value,

        Appointment.AppointmentDate,

        Appointment.AppointmentTime,

        Appointment.DoctorId
    });

            // A conflict means another row for this doctor with the exact same date and time,
            // whatever its status. A booking five minutes later counts as no conflict.
            if (conflict > 0)
            {
                ModelState.AddModelError(
                    "",
                    "Doctor already has an appointment at the selected date and time."
                );

                return Page();
            }

            // =====================================================
            // GENERATE APPOINTMENT NO

            var no = await con.ExecuteScalarAsync<long>(
                "SELECT NEXT VALUE FOR Seq_AppointmentNo"
            );

            // The next sequence value is padded to nine digits, so 42 becomes "APT-000000042";
            // larger values simply keep more digits.
            Appointment.AppointmentNo = $"APT-{no:D9}";

            // Status is always stored as Booked, whatever value was posted.
            Appointment.Status = "Booked";

            // =====================================================
            // INSERT

            await con.ExecuteAsync(@"

INSERT INTO Appointments
(
    CompanyId,

    AppointmentNo,

    AppointmentDate,

    AppointmentTime,

    PatientId,

    DepartmentId,

    DoctorId,

    VisitType,

    AppointmentType,

    Priority,

    Status,

    Reason,

    Symptoms,

    Notes,

    CreatedBy,

    CreatedAt
)

VALUES
(
    @CompanyId,

    @AppointmentNo,

    @AppointmentDate,

    @AppointmentTime,

    @PatientId,

    @DepartmentId,

    @DoctorId,

    @VisitType,

    @AppointmentType,

    @Priority,

    @Status,

    @Reason,

    @Symptoms,

    @Notes,

    @CreatedBy,

    SYSDATETIME()
)

",
    new
    {
        CompanyId = companyId.Value,

        Appointment.AppointmentNo,

        Appointment.AppointmentDate,

        Appointment.AppointmentTime,

        Appointment.PatientId,

        Appointment.DepartmentId,

        Appointment.DoctorId,

        Appointment.VisitType,

        Appointment.AppointmentType,

        Appointment.Priority,

        Appointment.Status,

        Appointment.Reason,

        Appointment.Symptoms,

        Appointment.Notes,

        CreatedBy = userId.Value
    });

            // CreatedAt is set by SYSDATETIME() on the server, not from the web server clock. The
            // success message travels in TempData across the redirect.
            TempData["Success"] =
                "Appointment created successfully.";

            // The redirect after a successful insert means a browser refresh does not post the
            // form a second time.
            return RedirectToPage("Index");
        }

    // =========================================================
    // INPUT MODEL
    public class AppointmentInputModel
{
    public long AppointmentId { get; set; }

    [Display(Name = "Appointment No")]
    public string? AppointmentNo { get; set; }

    /// <summary>
    /// The date and time are bound separately and combined only for the same-day check. Both are
    /// written to separate columns.
    /// </summary>
    [Required(ErrorMessage = "Appointment Date is required.")]
    [DataType(DataType.Date)]
    [Display(Name = "Appointment Date")]
    public DateTime AppointmentDate { get; set; }

    [Required(ErrorMessage = "Appointment Time is required.")]
    [Display(Name = "Appointment Time")]
    public TimeSpan? AppointmentTime { get; set; }

    /// <summary>
    /// The ids are nullable so that an empty dropdown choice binds as null and the Required message
    /// is reported.
    /// </summary>
    [Required(ErrorMessage = "Please select a patient.")]
    [Display(Name = "Patient")]
    public long? PatientId { get; set; }

    [Display(Name = "Gender")]
    public string? Gender { get; set; }

    [DataType(DataType.Date)]
    [Display(Name = "Date of Birth")]
    public DateTime? DateOfBirth { get; set; }

    [Display(Name = "Mobile No")]
    public string? MobileNo { get; set; }

    [Required(ErrorMessage = "Please select a department.")]
    [Display(Name = "Department")]
    public long? DepartmentId { get; set; }

    [Required(ErrorMessage = "Please select a doctor.")]
    [Display(Name = "Doctor")]
    public long? DoctorId { get; set; }

    /// <summary>
    /// These defaults are the values a fresh form starts with. StringLength is checked at binding
    /// time, before trimming.
    /// </summary>
    [Required(ErrorMessage = "Visit Type is required.")]
    [Display(Name = "Visit Type")]
    [StringLength(50, ErrorMessage = "Visit Type cannot exceed 50 characters.")]
    public string VisitType { get; set; } = "New";

    [Required(ErrorMessage = "Appointment Type is required.")]
    [Display(Name = "Appointment Type")]
    [StringLength(50, ErrorMessage = "Appointment Type cannot exceed 50 characters.")]
    public string AppointmentType { get; set; } = "";

    [Required(ErrorMessage = "Priority is required.")]
    [Display(Name = "Priority")]
    [StringLength(50, ErrorMessage = "Priority cannot exceed 50 characters.")]
    public string Priority { get; set; } = "Normal";

    /// <summary>
    /// Reason allows 100 characters, while Symptoms and Notes allow 500 each.
    /// </summary>
    [StringLength(100, ErrorMessage = "Reason for Visit cannot exceed 100 characters.")]
    [Display(Name = "Reason for Visit")]
    public string? Reason { get; set; }

    [StringLength(500, ErrorMessage = "Symptoms cannot exceed 500 characters.")]
    [Display(Name = "Symptoms")]
    public string? Symptoms { get; set; }

    [StringLength(500, ErrorMessage = "Notes cannot exceed 500 characters.")]
    [Display(Name = "Notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Posted values are checked for length only, since the POST overwrites Status with Booked.
    /// </summary>
    [Display(Name = "Status")]
    [StringLength(50, ErrorMessage = "Status cannot exceed 50 characters.")]
    public string Status { get; set; } = "Booked";
}
    }
}
