/*
 * Edits one patient admission that belongs to the company stored in the session, in a Razor page.
 * A GET loads the admission and fills the dropdown lists. Small JSON handlers let the page fetch
 * patient details, doctors for a department and beds for a room without reloading. A POST trims
 * and validates the bound input, checks every referenced record against the database on one
 * connection, and then updates the row. Every query is scoped by the session's CompanyId, and any
 * path that returns the page again must reload the dropdown lists first, because they are not
 * posted back.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Dapper;

namespace TalriVan.Pages.Healthcare.Admissions
{
public class EditModel : PageModel
{
    /// <summary>
    /// Read for the "B2BDB" connection string; every handler and loader builds its own
    /// SqlConnection from it.
    /// </summary>
    private readonly IConfiguration _config;
    /// <summary>
    /// Checked for "ADMISSION_EDIT" in both OnGetAsync and OnPostAsync, so the edit can't be
    /// reached by posting directly.
    /// </summary>
    private readonly TalriVan.Services.PermissionService _permissionService;

    public EditModel(
        IConfiguration config,
        TalriVan.Services.PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Filled from the database on GET and from the form on POST; [BindProperty] binds only on POST
    /// by default, so the GET handler assigns it explicitly.
    /// </summary>
    [BindProperty]
    public AdmissionInputModel Admission { get; set; } = new();

    /// <summary>
    /// These SelectListItem lists are never model-bound, so they are empty after a POST until
    /// LoadDropdownsAsync runs again; Value holds the id cast to text and Text the label.
    /// </summary>
    public List<SelectListItem> Patients { get; set; } = new();

    public List<SelectListItem> Customers { get; set; } = new();

    public List<SelectListItem> Departments { get; set; } = new();

    public List<SelectListItem> Doctors { get; set; } = new();

    public List<SelectListItem> Rooms { get; set; } = new();

    public List<SelectListItem> Beds { get; set; } = new();

    /// <summary>
    /// The company comes from the session first, then the permission, then the admission lookup;
    /// each failure redirects instead of rendering an empty form.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(long id)
    {
        // Stored as Int32 in the session but widened to long wherever it is passed to a query.
        var companyId = HttpContext.Session.GetInt32("CompanyId");

        if (!companyId.HasValue)
        {
            return RedirectToPage("/Login");
        }

        bool canManage = await _permissionService
            .HasPermission(HttpContext, "ADMISSION_EDIT");

        if (!canManage)
        {
            return RedirectToPage("/AccessDenied");
        }
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        await con.OpenAsync();

        // Column aliases map PatientAdmissionId and PatientAdmissionNo onto the model's
        // AdmissionId and AdmissionNo; all other columns bind by matching name.
        Admission = await con.QueryFirstOrDefaultAsync
            <AdmissionInputModel>(
                @"

                SELECT
                    PatientAdmissionId AS AdmissionId,
                    PatientAdmissionNo AS AdmissionNo,

                    PatientId,
                    DepartmentId,
                    DoctorId,

                    RoomId,
                    BedId,

                    AdmissionDate,
                    AdmissionTime,
                    AdmissionType,

                    VisitType,
                    Priority,
                    Status,

                    Reason,
                    Diagnosis,
                    Symptoms,
                    Notes,

                    DepositAmount,

                    CustomerId,
                    PolicyNo,

                    ExpectedDischargeDate,

                    AttenderName,
                    AttenderMobile,
                    Relationship,

                    AdmissionReason,
                    InitialDiagnosis

                FROM PatientAdmissions

                WHERE PatientAdmissionId = @Id
                  AND CompanyId = @CompanyId",

new
{
    Id = id,
    CompanyId = companyId.Value
});

        // Null when the id doesn't exist or belongs to another company, since the WHERE clause
        // requires both to match.
        if (Admission == null)
        {
            return RedirectToPage("Index");
        }

        // The current department and room are passed so that the doctor and bed lists open already
        // narrowed to the stored values.
        await LoadDropdownsAsync(
    companyId.Value,
    Admission.DepartmentId,
    Admission.RoomId);

        return Page();
    }

    /// <summary>
    /// Runs the six loaders one after another, each on its own connection, which Dapper opens and
    /// closes around the query because it is passed in closed. A null departmentId or roomId leaves
    /// that list unfiltered.
    /// </summary>
    private async Task LoadDropdownsAsync(
        long companyId,
        long? departmentId = null,
        long? roomId = null)
    {
        await LoadPatients(companyId);
        await LoadCustomers(companyId);
        await LoadDepartments(companyId);
        await LoadDoctors(companyId, departmentId);
        await LoadRooms(companyId);
        await LoadBeds(companyId, roomId);
    }
    /// <summary>
    /// Lists active patients labelled "code - first last"; ISNULL keeps a missing last name from
    /// turning the whole label into NULL, leaving a trailing space instead.
    /// </summary>
    private async Task LoadPatients(long companyId)
    {
        using var con =
            new SqlConnection(
                _config.GetConnectionString(
                    "B2BDB"));

        var data =
            await con.QueryAsync<SelectListItem>(
                @"

                SELECT
                    CAST(PatientId AS NVARCHAR(20)) AS Value,

                    PatientCode + ' - ' +
                    FirstName + ' ' +
                    ISNULL(LastName, '') AS Text

                FROM Patients

                WHERE CompanyId = @CompanyId
                  AND IsActive = 1

                ORDER BY FirstName, LastName",
                new
                {
                    CompanyId = companyId
                });

        Patients = data.ToList();
    }

    /// <summary>
    /// UPPER over ISNULL makes the Status and CustomerType checks case-insensitive and treats NULL
    /// as a non-match; soft-deleted customers are excluded.
    /// </summary>
    private async Task LoadCustomers(long companyId)
    {
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        var data =
            await con.QueryAsync<SelectListItem>(@"
            SELECT
                CAST(C.CustomerId AS NVARCHAR(20)) AS Value,
                C.CustomerName AS Text
            FROM Customers C
            WHERE C.CompanyId = @CompanyId
              AND UPPER(ISNULL(C.Status, '')) = 'ACTIVE'
              AND C.IsDeleted = 0
              AND UPPER(ISNULL(C.CustomerType, '')) = 'COMPANY'
            ORDER BY C.CustomerName",
            new
            {
                CompanyId = companyId
            });

        Customers = data.ToList();
    }

    /// <summary>
    /// Departments are not a table of their own: they are active Items whose active Category is
    /// named exactly 'Department', and the option value is the ItemId.
    /// </summary>
    private async Task LoadDepartments(
        long companyId)
    {
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        var data =
            await con.QueryAsync<SelectListItem>(
                @"

                SELECT
                    CAST(I.ItemId AS NVARCHAR(20)) AS Value,
                    I.ItemName AS Text

                FROM Items I

                INNER JOIN Categories C
                    ON I.CategoryId = C.CategoryId

                WHERE I.CompanyId = @CompanyId
                  AND C.CategoryName = 'Department'
                  AND I.IsActive = 1
                  AND C.IsActive = 1

                ORDER BY I.ItemName",
                new
                {
                    CompanyId = companyId
                });

        Departments = data.ToList();
    }

    /// <summary>
    /// The department filter is appended only when a value is given. From OnGetAsync and
    /// OnPostAsync it always is, because DepartmentId is a non-nullable long, so only that
    /// department's doctors are listed.
    /// </summary>
    private async Task LoadDoctors(
        long companyId,
        long? departmentId)
    {
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        string sql = @"

            SELECT
                CAST(DoctorId AS NVARCHAR(20)) AS Value,
                DoctorName AS Text

            FROM Doctors

            WHERE CompanyId = @CompanyId
              AND IsActive = 1";

        // The DepartmentId parameter is always sent; when the clause is left out, SQL Server
        // simply ignores it.
        if (departmentId.HasValue)
        {
            sql += @"
              AND DepartmentId = @DepartmentId";
        }

        sql += @"
            ORDER BY DoctorName";

        var data =
            await con.QueryAsync<SelectListItem>(
                sql,
                new
                {
                    CompanyId = companyId,
                    DepartmentId = departmentId
                });

        Doctors = data.ToList();
    }

    /// <summary>
    /// Rooms are Categories, and the option value is a CategoryId. The prefix match is
    /// case-insensitive, so "Room A" and "ROOMS" both appear, but "Private Room" does not.
    /// </summary>
    private async Task LoadRooms(
        long companyId)
    {
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        var data =
            await con.QueryAsync<SelectListItem>(
                @"

                SELECT
                    CAST(CategoryId AS NVARCHAR(20)) AS Value,
                    CategoryName AS Text

                FROM Categories

                WHERE CompanyId = @CompanyId
                  AND UPPER(CategoryName) LIKE UPPER('Room%')
                  AND IsActive = 1

                ORDER BY CategoryName",
                new
                {
                    CompanyId = companyId
                });

        Rooms = data.ToList();
    }

    /// <summary>
    /// Beds are Items whose CategoryId is the room's CategoryId. With no room, every active item
    /// that has a category is listed, departments included.
    /// </summary>
    private async Task LoadBeds(
        long companyId,
        long? roomId)
    {
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        string sql =
            @"

            SELECT
                CAST(I.ItemId AS NVARCHAR(20)) AS Value,
                I.ItemName AS Text

            FROM Items I

            INNER JOIN Categories C
                ON I.CategoryId = C.CategoryId

            WHERE I.CompanyId = @CompanyId
              AND I.IsActive = 1";

        if (roomId.HasValue)
        {
            sql += @"
              AND I.CategoryId = @RoomId";
        }

        sql += @"
            ORDER BY I.ItemName";

        var data =
            await con.QueryAsync<SelectListItem>(
                sql,
                new
                {
                    CompanyId = companyId,
                    RoomId = roomId
                });

        Beds = data.ToList();
    }

    /// <summary>
    /// Reached as handler "Patient" by the page's script; returns null both when there is no
    /// session and when the patient is not an active patient of this company.
    /// </summary>
    public async Task<JsonResult> OnGetPatientAsync(
        long patientId)
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return new JsonResult(null);
        }

        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        // CONVERT style 23 gives the date of birth as yyyy-mm-dd text, e.g. 1990-04-07, which
        // suits a date input; the result is a dynamic row read by column name below.
        var patient =
            await con.QueryFirstOrDefaultAsync(
                @"

                SELECT
                    Gender,
                    CONVERT(
                        varchar(10),
                        DateOfBirth,
                        23
                    ) AS Dob,
                    MobileNo

                FROM Patients

                WHERE PatientId = @PatientId
                  AND CompanyId = @CompanyId
                  AND IsActive = 1",
                new
                {
                    PatientId = patientId,
                    CompanyId = companyId.Value
                });

        if (patient == null)
        {
            return new JsonResult(null);
        }

        return new JsonResult(new
        {
            gender = patient.Gender,
            dob = patient.Dob,
            mobile = patient.MobileNo
        });
    }

    /// <summary>
    /// Returns active doctors of one department for the client to rebuild the doctor list. The
    /// no-session and no-match cases both give an empty array, never null.
    /// </summary>
    public async Task<JsonResult> OnGetDoctorsAsync(
        long departmentId)
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return new JsonResult(
                Array.Empty<object>());
        }

        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        var data =
            await con.QueryAsync(
                @"

                SELECT
                    DoctorId,
                    DoctorName

                FROM Doctors

                WHERE CompanyId = @CompanyId
                  AND DepartmentId = @DepartmentId
                  AND IsActive = 1

                ORDER BY DoctorName",
                new
                {
                    CompanyId = companyId.Value,
                    DepartmentId = departmentId
                });

        return new JsonResult(data);
    }

    /// <summary>
    /// Unlike LoadBeds, the room is required here, so only beds whose CategoryId equals roomId come
    /// back; an unknown room gives an empty array.
    /// </summary>
    public async Task<JsonResult> OnGetBedsAsync(
        long roomId)
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return new JsonResult(
                Array.Empty<object>());
        }

        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        var data =
            await con.QueryAsync(
                @"

                SELECT
                    I.ItemId,
                    I.ItemName

                FROM Items I

                INNER JOIN Categories C
                    ON I.CategoryId = C.CategoryId

                WHERE I.CompanyId = @CompanyId
                  AND I.CategoryId = @RoomId
                  AND I.IsActive = 1

                ORDER BY I.ItemName",
                new
                {
                    CompanyId = companyId.Value,
                    RoomId = roomId
                });

        return new JsonResult(data);
    }

    /// <summary>
    /// Every check adds to ModelState rather than returning early, so one submit reports all
    /// problems at once, alongside any model-binding errors. The write happens only if ModelState
    /// is still valid at the end.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        // UserId may be absent; it is then written as NULL into UpdatedBy.
        var userId =
            HttpContext.Session.GetInt32("UserId");

        if (companyId == null)
        {
            return RedirectToPage("/Login");
        }

        bool canManage = await _permissionService
            .HasPermission(HttpContext, "ADMISSION_EDIT");

        if (!canManage)
        {
            return RedirectToPage("/AccessDenied");
        }

        // Trimming happens before validation, so whitespace-only input becomes "" and fails the
        // required checks. Reason, Diagnosis and Symptoms are not trimmed, so their length checks
        // count surrounding spaces.
        Admission.AdmissionType = Admission.AdmissionType?.Trim();
        Admission.VisitType = Admission.VisitType?.Trim();
        Admission.Priority = Admission.Priority?.Trim();
        Admission.Status = Admission.Status?.Trim();
        Admission.PolicyNo = Admission.PolicyNo?.Trim();
        Admission.AttenderName = Admission.AttenderName?.Trim();
        Admission.AttenderMobile = Admission.AttenderMobile?.Trim();
        Admission.Relationship = Admission.Relationship?.Trim();
        Admission.Notes = Admission.Notes?.Trim();
        Admission.AdmissionReason = Admission.AdmissionReason?.Trim();
        Admission.InitialDiagnosis = Admission.InitialDiagnosis?.Trim();

        // Server-local date at midnight, compared further down with the admission date.
        var today =
            DateTime.Today;

        // Matched case-insensitively and stored as typed, so "emergency" passes and is saved in
        // lower case.
        var validAdmissionTypes = new[]
        {
            "Emergency",
            "Elective",
            "Referral",
            "Transfer"
        };

        if (string.IsNullOrWhiteSpace(Admission.AdmissionType)
            || !validAdmissionTypes.Contains(Admission.AdmissionType, StringComparer.OrdinalIgnoreCase))
        {
            ModelState.AddModelError(
                "Admission.AdmissionType",
                "Please select a valid admission type.");
        }

        var validPriorities = new[]
        {
            "Normal",
            "Urgent",
            "Emergency"
        };

        if (string.IsNullOrWhiteSpace(Admission.Priority)
            || !validPriorities.Contains(Admission.Priority, StringComparer.OrdinalIgnoreCase))
        {
            ModelState.AddModelError(
                "Admission.Priority",
                "Please select a valid priority.");
        }

        // Status is only required to be non-blank; any text is accepted and saved, and the
        // occupancy checks below recognise only four spellings.
        if (string.IsNullOrWhiteSpace(Admission.Status))
        {
            ModelState.AddModelError(
                "Admission.Status",
                "Status is required.");
        }

        // Visit type is optional: blank skips the check, and otherwise it must be New, Follow-up
        // or Review in any case.
        if (!string.IsNullOrWhiteSpace(Admission.VisitType))
        {
            var validVisit = new[]
            {
                "New",
                "Follow-up",
                "Review"
            };

            if (!validVisit.Contains(
                    Admission.VisitType,
                    StringComparer.OrdinalIgnoreCase))

            {
                ModelState.AddModelError(
                    "Admission.VisitType",
                    "Please select a valid visit type.");
            }
        }

        // AdmissionReason is the only required free-text field; a missing value and an over-long
        // value each give one error, never both.
        if (string.IsNullOrWhiteSpace(
                Admission.AdmissionReason))
        {
            ModelState.AddModelError(
                "Admission.AdmissionReason",
                "Admission reason is required.");
        }
        else if (Admission.AdmissionReason.Length > 500)
        {
            ModelState.AddModelError(
                "Admission.AdmissionReason",
                "Admission reason cannot exceed 500 characters.");
        }

        if (!string.IsNullOrWhiteSpace(
                Admission.Reason)
            && Admission.Reason.Length > 500)
        {
            ModelState.AddModelError(
                "Admission.Reason",
                "Reason cannot exceed 500 characters.");
        }

        if (!string.IsNullOrWhiteSpace(Admission.Diagnosis)
            && Admission.Diagnosis.Length > 500)
        {
            ModelState.AddModelError(
                "Admission.Diagnosis",
                "Diagnosis cannot exceed 500 characters.");
        }

        if (!string.IsNullOrWhiteSpace(Admission.Symptoms)
            && Admission.Symptoms.Length > 500)
        {
            ModelState.AddModelError(
                "Admission.Symptoms",
                "Symptoms cannot exceed 500 characters.");
        }

        if (!string.IsNullOrWhiteSpace(
                Admission.InitialDiagnosis)
            && Admission.InitialDiagnosis.Length > 500)
        {
            ModelState.AddModelError(
                "Admission.InitialDiagnosis",
                "Initial diagnosis cannot exceed 500 characters.");
        }

        if (!string.IsNullOrWhiteSpace(Admission.Notes)
            && Admission.Notes.Length > 500)
        {
            ModelState.AddModelError(
                "Admission.Notes",
                "Notes cannot exceed 500 characters.");
        }

        if (!string.IsNullOrWhiteSpace(
                Admission.AttenderName)
            && Admission.AttenderName.Length > 50)
        {
            ModelState.AddModelError(
                "Admission.AttenderName",
                "Attender name cannot exceed 50 characters.");
        }

        if (!string.IsNullOrWhiteSpace(
                Admission.Relationship)
            && Admission.Relationship.Length > 20)
        {
            ModelState.AddModelError(
                "Admission.Relationship",
                "Relationship cannot exceed 20 characters.");
        }

        // Spaces, hyphens and plus signs are removed before counting digits. For example, "+12
        // 3456-7890" becomes "1234567890", which is 10 digits and passes, while "12-34" leaves 4
        // and fails. The original string, with its separators, is what gets saved.
        if (!string.IsNullOrWhiteSpace(
                Admission.AttenderMobile))
        {
            var attenderMobile =
                Admission.AttenderMobile
                    .Replace(" ", "")
                    .Replace("-", "")
                    .Replace("+", "");

            if (!attenderMobile.All(char.IsDigit)
                || attenderMobile.Length < 8
                || attenderMobile.Length > 20)
            {
                ModelState.AddModelError(
                    "Admission.AttenderMobile",
                    "Enter a valid mobile number.");
            }
        }

        if (!string.IsNullOrWhiteSpace(
                Admission.PolicyNo)
            && Admission.PolicyNo.Length > 50)
        {
            ModelState.AddModelError(
                "Admission.PolicyNo",
                "Policy number cannot exceed 50 characters.");
        }

        // Compares dates only, so a discharge on the admission day passes and one a day earlier
        // fails.
        if (Admission.ExpectedDischargeDate.HasValue)
        {
            if (Admission.ExpectedDischargeDate.Value.Date
                < Admission.AdmissionDate.Date)
            {
                ModelState.AddModelError(
                    "Admission.ExpectedDischargeDate",
                    "Expected discharge date cannot be before admission date.");
            }
        }

        // One connection is opened explicitly and shared by the existence checks and the final
        // UPDATE.
        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        await con.OpenAsync();

        // Loads the stored row, scoped by company, both to confirm the posted AdmissionId is
        // editable and to supply the stored AdmissionDate for the past-date rule.
        var current =
            await con.QueryFirstOrDefaultAsync(
                @"

                SELECT
                    PatientAdmissionId,
                    PatientId,
                    DepartmentId,
                    DoctorId,
                    RoomId,
                    BedId,
                    AdmissionDate,
                    Status

                FROM PatientAdmissions

                WHERE PatientAdmissionId = @AdmissionId
                  AND CompanyId = @CompanyId",
                new
                {
                    AdmissionId = Admission.AdmissionId,
                    CompanyId = companyId.Value
                });

        // A missing row means the posted id is unknown or belongs to another company; the user is
        // sent back to the list without an error message.
        if (current == null)
        {
            return RedirectToPage("Index");
        }

        // Only the date parts are compared, against the web server's local date. An admission
        // dated today passes; one dated the previous day fails, unless it keeps its stored date.
        if (Admission.AdmissionDate.Date < today
            && Admission.AdmissionDate.Date != ((DateTime)current.AdmissionDate).Date)
        {
            ModelState.AddModelError(
                "Admission.AdmissionDate",
                "Admission date cannot be in the past.");
        }

        // PATIENT VALIDATION

        int patientExists =
            await con.ExecuteScalarAsync<int>(
                @"

                SELECT COUNT(1)

                FROM Patients

                WHERE PatientId = @PatientId
                  AND CompanyId = @CompanyId
                  AND IsActive = 1",
                new
                {
                    PatientId = Admission.PatientId,
                    CompanyId = companyId.Value
                });

        // COUNT(1) returns 0, never NULL, so a zero here covers both an unknown and an inactive
        // patient.
        if (patientExists == 0)
        {
            ModelState.AddModelError(
                "Admission.PatientId",
                "Selected patient is invalid or inactive.");
        }

        // DEPARTMENT VALIDATION

        int departmentExists =
            await con.ExecuteScalarAsync<int>(
                @"

                SELECT COUNT(1)

                FROM Items I

                INNER JOIN Categories C
                    ON I.CategoryId = C.CategoryId

                WHERE I.ItemId = @DepartmentId
                  AND I.CompanyId = @CompanyId
                  AND I.IsActive = 1
                  AND C.CategoryName = 'Department'
                  AND C.IsActive = 1",
                new
                {
                    DepartmentId = Admission.DepartmentId,
                    CompanyId = companyId.Value
                });

        // Uses the same Item-under-'Department'-category rule as LoadDepartments, so only ids that
        // could appear in that list pass.
        if (departmentExists == 0)
        {
            ModelState.AddModelError(
                "Admission.DepartmentId",
                "Selected department is invalid or inactive.");
        }

        // DOCTOR VALIDATION

        int doctorExists =
            await con.ExecuteScalarAsync<int>(
                @"

                SELECT COUNT(1)

                FROM Doctors

                WHERE DoctorId = @DoctorId
                  AND CompanyId = @CompanyId
                  AND DepartmentId = @DepartmentId
                  AND IsActive = 1",
                new
                {
                    DoctorId = Admission.DoctorId,
                    DepartmentId = Admission.DepartmentId,
                    CompanyId = companyId.Value
                });

        // Checks the pair together: a real, active doctor still fails if they belong to a
        // different department from the one posted.
        if (doctorExists == 0)
        {
            ModelState.AddModelError(
                "Admission.DoctorId",
                "Selected doctor is invalid, inactive, or does not belong to the selected department.");
        }

        // INSURANCE VALIDATION

        if (Admission.CustomerId.HasValue)
        {
            // Only runs when an insurer is chosen. Status must equal 'ACTIVE' directly here,
            // without the UPPER and ISNULL used by LoadCustomers.
            int insuranceExists =
                await con.ExecuteScalarAsync<int>(
                    @"

                    SELECT COUNT(1)

                    FROM Customers

                    WHERE CustomerId = @CustomerId
                      AND CompanyId = @CompanyId
                      AND Status = 'ACTIVE'",
                    new
                    {
                        CustomerId = Admission.CustomerId,
                        CompanyId = companyId.Value
                    });

            if (insuranceExists == 0)
            {
                ModelState.AddModelError(
                    "Admission.CustomerId",
                    "Selected insurance company is invalid or inactive.");
            }

            // A policy number becomes required only when a customer is selected; without a
            // customer it may still be filled and is saved as given.
            if (string.IsNullOrWhiteSpace(
                    Admission.PolicyNo))
            {
                ModelState.AddModelError(
                    "Admission.PolicyNo",
                    "Policy number is required when insurance company is selected.");
            }
        }

        // ROOM VALIDATION

        if (Admission.RoomId.HasValue)
        {
            // Uses the same case-insensitive 'Room%' prefix rule as LoadRooms.
            int roomExists =
                await con.ExecuteScalarAsync<int>(
                    @"

                    SELECT COUNT(1)

                    FROM Categories

                    WHERE CategoryId = @RoomId
                      AND CompanyId = @CompanyId
                      AND IsActive = 1
                      AND UPPER(CategoryName)
                          LIKE UPPER('Room%')",
                    new
                    {
                        RoomId = Admission.RoomId,
                        CompanyId = companyId.Value
                    });

            if (roomExists == 0)
            {
                ModelState.AddModelError(
                    "Admission.RoomId",
                    "Selected room is invalid or inactive.");
            }
        }

        // BED VALIDATION

        if (Admission.BedId.HasValue)
        {
            // The bed must sit in the posted room. When RoomId is null, CategoryId = NULL matches
            // no row, so choosing a bed without a room always fails.
            int bedExists =
                await con.ExecuteScalarAsync<int>(
                    @"

                    SELECT COUNT(1)

                    FROM Items

                    WHERE ItemId = @BedId
                      AND CompanyId = @CompanyId
                      AND CategoryId = @RoomId
                      AND IsActive = 1",
                    new
                    {
                        BedId = Admission.BedId,
                        RoomId = Admission.RoomId,
                        CompanyId = companyId.Value
                    });

            if (bedExists == 0)
            {
                ModelState.AddModelError(
                    "Admission.BedId",
                    "Selected bed is invalid, inactive, or does not belong to the selected room.");
            }
        }

        // PATIENT ACTIVE ADMISSION CHECK

        int patientActiveAdmissionCount =
            await con.ExecuteScalarAsync<int>(
                @"

                SELECT COUNT(1)

                FROM PatientAdmissions

                WHERE CompanyId = @CompanyId
                  AND PatientId = @PatientId
                  AND PatientAdmissionId <> @AdmissionId
                  AND Status IN
                      ('Admitted',
                       'ADMITTED',
                       'Active',
                       'ACTIVE')",
                new
                {
                    CompanyId = companyId.Value,
                    PatientId = Admission.PatientId,
                    AdmissionId = Admission.AdmissionId
                });

        // The query excludes this admission's own id, so editing a patient's current active
        // admission does not count against them; any other admission whose Status is one of the
        // four listed spellings does.
        if (patientActiveAdmissionCount > 0)
        {
            ModelState.AddModelError(
                "Admission.PatientId",
                "This patient already has another active admission.");
        }

        // BED ALREADY OCCUPIED

        if (Admission.BedId.HasValue)
        {
            // Another admission with the same bed and an active status blocks the save; this one
            // is excluded, so keeping the same bed passes.
            int selectedBedOccupied =
                await con.ExecuteScalarAsync<int>(
                    @"

                    SELECT COUNT(1)

                    FROM PatientAdmissions

                    WHERE CompanyId = @CompanyId
                      AND BedId = @BedId
                      AND PatientAdmissionId <> @AdmissionId
                      AND Status IN
                          ('Admitted',
                           'ADMITTED',
                           'Active',
                           'ACTIVE')",
                    new
                    {
                        CompanyId = companyId.Value,
                        BedId = Admission.BedId,
                        AdmissionId = Admission.AdmissionId
                    });

            if (selectedBedOccupied > 0)
            {
                ModelState.AddModelError(
                    "Admission.BedId",
                    "Selected bed is already occupied.");
            }
        }

        // The dropdowns are rebuilt from the posted department and room, so the form comes back
        // with the user's choices and its errors rather than the stored values.
        if (!ModelState.IsValid)
        {
            await LoadDropdownsAsync(
    companyId.Value,
    Admission.DepartmentId,
    Admission.RoomId);

            return Page();
        }

        // AdmissionNo and CompanyId are not in the SET list and stay unchanged. UpdatedAt uses the
        // database server's UTC clock, and the WHERE clause repeats the company scope.
        await con.ExecuteAsync(
            @"

            UPDATE PatientAdmissions

            SET
                PatientId = @PatientId,

                DepartmentId = @DepartmentId,
                DoctorId = @DoctorId,

                RoomId = @RoomId,
                BedId = @BedId,

                AdmissionDate = @AdmissionDate,
                AdmissionTime = @AdmissionTime,
                AdmissionType = @AdmissionType,

                VisitType = @VisitType,
                Priority = @Priority,
                Status = @Status,

                Reason = @Reason,
                Diagnosis = @Diagnosis,
                Symptoms = @Symptoms,
              Notes = @Notes,

                DepositAmount = @DepositAmount,

                CustomerId = @CustomerId,
                PolicyNo = @PolicyNo,

                ExpectedDischargeDate =
                    @ExpectedDischargeDate,

                AttenderName = @AttenderName,
                AttenderMobile = @AttenderMobile,
                Relationship = @Relationship,

                AdmissionReason = @AdmissionReason,
                InitialDiagnosis = @InitialDiagnosis,

                UpdatedBy = @UpdatedBy,
                UpdatedAt = SYSUTCDATETIME()

            WHERE PatientAdmissionId = @AdmissionId
              AND CompanyId = @CompanyId",
            new
            {
                AdmissionId = Admission.AdmissionId,

                PatientId = Admission.PatientId,
                DepartmentId = Admission.DepartmentId,
                DoctorId = Admission.DoctorId,

                RoomId = Admission.RoomId,
                BedId = Admission.BedId,

                AdmissionDate = Admission.AdmissionDate,
                AdmissionTime = Admission.AdmissionTime,
                AdmissionType = Admission.AdmissionType,

                VisitType = Admission.VisitType,
                Priority = Admission.Priority,
                Status = Admission.Status,

                Reason = Admission.Reason,
                Diagnosis = Admission.Diagnosis,
                Symptoms = Admission.Symptoms,
                Notes = Admission.Notes,

                DepositAmount = Admission.DepositAmount,

                CustomerId = Admission.CustomerId,
                PolicyNo = Admission.PolicyNo,

                ExpectedDischargeDate =
                    Admission.ExpectedDischargeDate,

                AttenderName = Admission.AttenderName,
                AttenderMobile = Admission.AttenderMobile,
                Relationship = Admission.Relationship,

                AdmissionReason = Admission.AdmissionReason,
                InitialDiagnosis = Admission.InitialDiagnosis,
                UpdatedBy = userId,
                CompanyId = companyId.Value
            });

        // AdmissionNo is never saved, so the message shows whatever number was posted with the
        // form; TempData keeps it across the redirect for the Index page.
        TempData["Success"] =
            "Admission " +
            Admission.AdmissionNo +
            " updated successfully.";

        return RedirectToPage("Index");
    }

    /// <summary>
    /// Serves both as the Dapper target for the GET query, whose aliased columns match these names,
    /// and as the form model for the POST. Nullable members are the optional fields, and the
    /// validation above treats their nulls as "not chosen".
    /// </summary>
    public class AdmissionInputModel
    {
        /// <summary>
        /// Must come back with the form; it selects the row to update and is excluded from the
        /// active-admission and occupied-bed checks.
        /// </summary>
        public long AdmissionId { get; set; }

        public string AdmissionNo { get; set; } = "";

        public long PatientId { get; set; }

        /// <summary>
        /// Non-nullable, so an unbound value arrives as 0, which matches no department and fails
        /// the department and doctor checks.
        /// </summary>
        public long DepartmentId { get; set; }

        public long DoctorId { get; set; }

        public long? RoomId { get; set; }

        public long? BedId { get; set; }

        /// <summary>
        /// The date part feeds the past-date and discharge-date rules; the time of day is held
        /// separately in AdmissionTime.
        /// </summary>
        public DateTime AdmissionDate { get; set; }

        public TimeSpan AdmissionTime { get; set; }

        public string AdmissionType { get; set; } = "";

        public string? VisitType { get; set; }

        public string Priority { get; set; } = "";

        public string Status { get; set; } = "";

        public string? Reason { get; set; }

        public string? Diagnosis { get; set; }

        public string? Symptoms { get; set; }

        public string? Notes { get; set; }

        /// <summary>
        /// Written as posted, with no range check.
        /// </summary>
        public decimal? DepositAmount { get; set; }

        /// <summary>
        /// When set, the active-customer check and the required-PolicyNo rule both apply.
        /// </summary>
        public long? CustomerId { get; set; }

        public string? PolicyNo { get; set; }

        public DateTime? ExpectedDischargeDate { get; set; }

        public string? AttenderName { get; set; }

        public string? AttenderMobile { get; set; }

        public string? Relationship { get; set; }

        public string? AdmissionReason { get; set; }

        public string? InitialDiagnosis { get; set; }
    }
}
}
