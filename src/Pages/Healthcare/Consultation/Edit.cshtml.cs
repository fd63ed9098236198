/*
 * Lets a user edit one consultation that belongs to their company, loading it on GET and
 * validating and saving it on POST. Both handlers first read CompanyId from session and check the
 * CONSULTATION_EDIT permission, and every query is filtered by that session company. On POST,
 * input is trimmed and checked in memory, then checked against the database: the stored row, the
 * active patient and doctor, the admission, and clashing bookings. Only then is the row updated.
 * Any page that is shown again after a failure first calls LoadDropdownsAsync to refill the
 * patient, admission and doctor lists, because those lists are not posted back.
 */
using System.Data;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Healthcare.Consultation;

/// <summary>
/// Razor page model that holds the bound input and the three select lists used by the edit form,
/// and keeps no state between requests.
/// </summary>
public class EditModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly PermissionService _permissionService;

    public EditModel(
        IConfiguration config,
        PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Bound only on POST; on GET it is replaced by the row read from the database.
    /// </summary>
    [BindProperty]
    public ConsultationInputModel Consultation { get; set; }
        = new();

    /// <summary>
    /// Each item's Value is the patient id as a string and its Text is the label built in
    /// LoadDropdownsAsync.
    /// </summary>
    public List<SelectListItem> Patients { get; set; }
        = new();

    /// <summary>
    /// Holds at most one item: the latest open admission of the consultation's patient.
    /// </summary>
    public List<SelectListItem> Admissions { get; set; }
        = new();

    public List<SelectListItem> Doctors { get; set; }
        = new();

    public async Task<IActionResult> OnGetAsync(
        long id)
    {
        // The session company scopes every query below, so a consultation of another company reads
        // as not found.
        var companyId =
            HttpContext.Session.
                GetInt32("CompanyId");

        if (!companyId.HasValue)
        {
            return RedirectToPage("/Login");
        }

        var hasPermission =
            await _permissionService
                .HasPermission(
                    HttpContext,
                    "CONSULTATION_EDIT");

        if (!hasPermission)
        {
            return RedirectToPage("/AccessDenied");
        }

        // One connection serves both the consultation read and the dropdown queries, and it is
        // disposed when the handler returns.
        using var con =
            new SqlConnection(
                _config.GetConnectionString(
                    "B2BDB"));

        await con.OpenAsync();

        // The WHERE clause includes CompanyId, so an id from another company returns null, just
        // like an unknown id.
        var consultation =
            await con.QueryFirstOrDefaultAsync<ConsultationInputModel>(
                """
                SELECT
                    ConsultationId,
                    CompanyId,
                    PatientId,
                    PatientAdmissionId,
                    DoctorId,
                    ConsultationDate,
                    ConsultationTime,
                    ChiefComplaint,
                    Symptoms,
                    Examination,
                    Diagnosis,
                    TreatmentPlan,
                    Advice,
                    Notes,
                    Status
                FROM Consultations
                WHERE
                    ConsultationId = @Id
                    AND CompanyId = @CompanyId
                """,
                new
                {
                    Id = id,
                    CompanyId = companyId.Value
                });

        Consultation = consultation;

        // A missing row sends the user back to the list instead of showing an empty form.
        if (Consultation == null)
        {
            return RedirectToPage("Index");
        }

        // A PatientId of zero or less becomes null, so no admission lookup runs and the admission
        // list stays empty.
        await LoadDropdownsAsync(
            con,
            companyId.Value,
            Consultation.PatientId <= 0
                ? null
                : Consultation.PatientId);

        return Page();
    }

    /// <summary>
    /// Order matters: session and permission checks come first, then trimming, in-memory
    /// validation, database checks and finally the UPDATE. Each failure path reloads the dropdowns
    /// and shows the page again.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        var companyId =
            HttpContext.Session.
                GetInt32("CompanyId");

        // May be null; it is passed to the UPDATE as-is, so UpdatedBy is then written as NULL.
        var userId =
            HttpContext.Session.
                GetInt32("UserId");

        if (!companyId.HasValue)
        {
            return RedirectToPage("/Login");
        }

        var hasPermission =
            await _permissionService
                .HasPermission(
                    HttpContext,
                    "CONSULTATION_EDIT");

        if (!hasPermission)
        {
            return RedirectToPage("/AccessDenied");
        }

        // Trimming runs before validation, so lengths are measured without outer spaces. A null
        // value stays null, and a value of only spaces becomes an empty string.
        Consultation.ChiefComplaint =
            Consultation.ChiefComplaint?.Trim();

        Consultation.Symptoms =
            Consultation.Symptoms?.Trim();

        Consultation.Examination =
            Consultation.Examination?.Trim();

        Consultation.Diagnosis =
            Consultation.Diagnosis?.Trim();

        Consultation.TreatmentPlan =
            Consultation.TreatmentPlan?.Trim();

        Consultation.Advice =
            Consultation.Advice?.Trim();

        Consultation.Notes =
            Consultation.Notes?.Trim();

        // The posted id must be positive; the row lookup further down confirms that it exists for
        // this company.
        if (Consultation.ConsultationId <= 0)
        {
            ModelState.AddModelError(
                "",
                "Invalid consultation.");
        }

        if (Consultation.PatientId <= 0)
        {
            ModelState.AddModelError(
                "PatientId",
                "Please select a patient.");
        }

        if (Consultation.DoctorId <= 0)
        {
            ModelState.AddModelError(
                "DoctorId",
                "Please select a doctor.");
        }

        // DateTime's default is 0001-01-01, which an unbound or empty date leaves in place.
        if (Consultation.ConsultationDate ==
            default)
        {
            ModelState.AddModelError(
                "ConsultationDate",
                "Please select consultation date.");
        }

        // TimeSpan's default is zero, so a posted time of exactly 00:00 also matches this test and
        // is reported as missing.
        if (Consultation.ConsultationTime ==
            default)
        {
            ModelState.AddModelError(
                "ConsultationTime",
                "Please select consultation time.");
        }

        // Only the chief complaint is mandatory; after trimming, a value of only spaces counts as
        // empty.
        if (string.IsNullOrWhiteSpace(
            Consultation.ChiefComplaint))
        {
            ModelState.AddModelError(
                "ChiefComplaint",
                "Chief complaint is required.");
        }
        else if (
            Consultation.ChiefComplaint.Length > 500)
        {
            ModelState.AddModelError(
                "ChiefComplaint",
                "Chief complaint cannot exceed 500 characters.");
        }

        // The other text fields are optional; ValidateLength only flags them when they are
        // non-blank and longer than 500 characters.
        ValidateLength(
            "Symptoms",
            Consultation.Symptoms,
            500);

        ValidateLength(
            "Examination",
            Consultation.Examination,
            500);

        ValidateLength(
            "Diagnosis",
            Consultation.Diagnosis,
            500);

        ValidateLength(
            "TreatmentPlan",
            Consultation.TreatmentPlan,
            500);

        ValidateLength(
            "Advice",
            Consultation.Advice,
            500);

        ValidateLength(
            "Notes",
            Consultation.Notes,
            500);

        // The comparison ignores case, so "completed" passes and is saved exactly as typed.
        var allowedStatuses = new[]
        {
            "Scheduled",
            "In Progress",
            "Completed",
            "Cancelled"
        };

        if (string.IsNullOrWhiteSpace(
            Consultation.Status))
        {
            ModelState.AddModelError(
                "Status",
                "Please select consultation status.");
        }
        else if (!allowedStatuses.Contains(
            Consultation.Status,
            StringComparer.OrdinalIgnoreCase))
        {
            ModelState.AddModelError(
                "Status",
                "Invalid consultation status.");
        }

        // Returns before any lookup or write runs. A separate connection is opened only to refill
        // the lists, and since no patient id is passed, the admission list is left empty.
        if (!ModelState.IsValid)
        {
            using var validationCon =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            await validationCon.OpenAsync();

            await LoadDropdownsAsync(
                validationCon,
                companyId.Value);

            return Page();
        }

        using var con =
            new SqlConnection(
                _config.GetConnectionString(
                    "B2BDB"));

        await con.OpenAsync();

        // Everything from the ownership lookup to the UPDATE is inside this try, so a database
        // error is shown as a model error instead of escaping the handler.
        try
        {
            // Untyped query, so existing is dynamic and its columns are read by name and cast
            // below.
            var existing =
                await con.QueryFirstOrDefaultAsync(
                    """
                    SELECT
                        ConsultationId,
                        PatientId,
                        PatientAdmissionId,
                        DoctorId,
                        ConsultationDate,
                        ConsultationTime,
                        Status
                    FROM Consultations
                    WHERE
                        ConsultationId = @ConsultationId
                        AND CompanyId = @CompanyId
                    """,
                    new
                    {
                        ConsultationId = Consultation.ConsultationId,
                        CompanyId = companyId.Value
                    });

            // Covers a consultation deleted since GET or an id that belongs to another company.
            if (existing == null)
            {
                ModelState.AddModelError(
                    "",
                    "Consultation was not found or does not belong to this company.");

                await LoadDropdownsAsync(
                    con,
                    companyId.Value,
                    Consultation.PatientId <= 0
                        ? null
                        : Consultation.PatientId);

                return Page();
            }

            // Patient and admission are always taken from the stored row, replacing any posted
            // values; the UPDATE below does not change either column.
            Consultation.PatientId = (long)existing.PatientId;

            // A NULL column stays null; otherwise the dynamic value is cast to long?.
            Consultation.PatientAdmissionId =
                existing.PatientAdmissionId == null
                    ? null
                    : (long?)existing.PatientAdmissionId;

            // SELECT TOP 1 1 returns 1 or no row, which ExecuteScalarAsync turns into null, so
            // HasValue means the row exists.
            var patientExists =
                await con.ExecuteScalarAsync<int?>(
                    """
                    SELECT TOP 1 1
                    FROM Patients
                    WHERE
                        PatientId = @PatientId
                        AND CompanyId = @CompanyId
                        AND IsActive = 1
                    """,
                    new
                    {
                        Consultation.PatientId,
                        CompanyId = companyId.Value
                    });

            if (!patientExists.HasValue)
            {
                ModelState.AddModelError(
                    "PatientId",
                    "Selected patient is invalid, inactive, or does not belong to this company.");
            }

            // The posted doctor must be active and belong to the session company; an id from
            // another company fails here.
            var doctorExists =
                await con.ExecuteScalarAsync<int?>(
                    """
                    SELECT TOP 1 1
                    FROM Doctors
                    WHERE
                        DoctorId = @DoctorId
                        AND CompanyId = @CompanyId
                        AND IsActive = 1
                    """,
                    new
                    {
                        Consultation.DoctorId,
                        CompanyId = companyId.Value
                    });

            if (!doctorExists.HasValue)
            {
                ModelState.AddModelError(
                    "DoctorId",
                    "Selected doctor is invalid, inactive, or does not belong to this company.");
            }

            // Checked only when the stored consultation has an admission, and that admission must
            // belong to the same patient and company.
            if (Consultation.PatientAdmissionId.
                HasValue &&
                Consultation.PatientAdmissionId.
                    Value > 0)
            {
                var admissionExists =
                    await con.ExecuteScalarAsync<int?>(
                        """
                        SELECT TOP 1 1
                        FROM PatientAdmissions
                        WHERE
                            PatientAdmissionId =
                                @PatientAdmissionId
                            AND PatientId = @PatientId
                            AND CompanyId = @CompanyId
                        """,
                        new
                        {
                            PatientAdmissionId =
                                Consultation.
                                    PatientAdmissionId
                                    .Value,
                            Consultation.PatientId,
                            CompanyId = companyId.Value
                        });

                if (!admissionExists.HasValue)
                {
                    ModelState.AddModelError(
                        "PatientAdmissionId",
                        "Selected admission does not belong to the selected patient.");
                }
            }

            // Finds another booking with the same patient, doctor, date and time, leaving out this
            // consultation itself and any Cancelled row. A NULL status counts as not cancelled
            // because of ISNULL.
            var duplicate =
                await con.ExecuteScalarAsync<int?>(
                    """
                    SELECT TOP 1 1
                    FROM Consultations
                    WHERE
                        CompanyId = @CompanyId
                        AND PatientId = @PatientId
                        AND DoctorId = @DoctorId
                        AND ConsultationDate = @ConsultationDate
                        AND ConsultationTime = @ConsultationTime
                        AND ConsultationId <> @ConsultationId
                        AND ISNULL(Status, '') <> 'Cancelled'
                    """,
                    new
                    {
                        CompanyId = companyId.Value,
                        Consultation.PatientId,
                        Consultation.DoctorId,
                        ConsultationDate = Consultation.ConsultationDate.Date,
                        Consultation.ConsultationTime,
                        Consultation.ConsultationId
                    });

            if (duplicate.HasValue)
            {
                ModelState.AddModelError(
                    "",
                    "Another consultation already exists for this patient, doctor, date and time.");
            }

            // Database checks add errors without returning, so all of them are reported together.
            if (!ModelState.IsValid)
            {
                await LoadDropdownsAsync(
                    con,
                    companyId.Value,
                    Consultation.PatientId <= 0
                        ? null
                        : Consultation.PatientId);

                return Page();
            }

            // Sets UpdatedAt to the server's UTC clock, and repeats the CompanyId filter so the
            // write itself is also scoped to the session company.
            int rows =
                await con.ExecuteAsync(
                    """
                    UPDATE Consultations
                    SET
                         DoctorId = @DoctorId,
                        ConsultationDate = @ConsultationDate,
                        ConsultationTime = @ConsultationTime,
                        ChiefComplaint = @ChiefComplaint,
                        Symptoms = @Symptoms,
                        Examination = @Examination,
                        Diagnosis = @Diagnosis,
                        TreatmentPlan = @TreatmentPlan,
                        Advice = @Advice,
                        Notes = @Notes,
                        Status = @Status,
                        UpdatedBy = @UpdatedBy,
                        UpdatedAt = SYSUTCDATETIME()
                    WHERE
                        ConsultationId = @ConsultationId
                        AND CompanyId = @CompanyId
                    """,
                    new
                    {
                        Consultation.ConsultationId,
                        Consultation.DoctorId,

                        ConsultationDate = Consultation.ConsultationDate.Date,

                        Consultation.ConsultationTime,
                        Consultation.ChiefComplaint,
                        Consultation.Symptoms,
                        Consultation.Examination,
                        Consultation.Diagnosis,
                        Consultation.TreatmentPlan,
                        Consultation.Advice,
                        Consultation.Notes,
                        Consultation.Status,
                        UpdatedBy = userId,
                        CompanyId = companyId.Value
                    });

            // Zero rows means the row disappeared or changed company between the lookup and this
            // write.
            if (rows == 0)
            {
                ModelState.AddModelError(
                    "",
                    "Consultation was not found or could not be updated.");

                await LoadDropdownsAsync(
                    con,
                    companyId.Value,
                    Consultation.PatientId <= 0
                        ? null
                        : Consultation.PatientId);

                return Page();
            }

            // TempData keeps the message through the redirect so the Index page can show it on its
            // next request.
            TempData["Success"] =
                "Consultation updated successfully.";

            return RedirectToPage("Index");
        }
        catch (Exception ex)
        {
            // Any exception from the queries or the UPDATE lands here; its message is added to the
            // page, and the lists are refilled on the same connection.
            ModelState.AddModelError(
                "",
                "Unable to update consultation: " +
                ex.Message);

            await LoadDropdownsAsync(
                con,
                companyId.Value,
                Consultation.PatientId <= 0
                    ? null
                    : Consultation.PatientId);

            return Page();
        }
    }

    /// <summary>
    /// Adds an error under the given key only when the value is non-blank and longer than
    /// maxLength. For example, 501 characters of Symptoms give "Symptoms cannot exceed 500
    /// characters.", while null, empty or whitespace values are skipped. The Replace strips a
    /// "Consultation." prefix; the names passed in this page have none, so the text is unchanged.
    /// </summary>
    private void ValidateLength(
        string propertyName,
        string value,
        int maxLength)
    {
        if (!string.IsNullOrWhiteSpace(value) &&
            value.Length > maxLength)
        {
            ModelState.AddModelError(
                propertyName,
                $"{propertyName.Replace("Consultation.", "")} cannot exceed {maxLength} characters.");
        }
    }

    /// <summary>
    /// Rebuilds all three lists on the open connection passed in, which the caller owns and
    /// disposes. The admission list is filled only for a positive patientId.
    /// </summary>
    private async Task LoadDropdownsAsync(
        SqlConnection con,
        long companyId,
        long? patientId = null)
    {
        // The SQL aliases Id and Name match DropdownItem's properties so Dapper can map each row.
        // LTRIM/RTRIM removes the trailing space left when LastName is NULL.
        var patients =
            await con.QueryAsync<DropdownItem>(
                """
        SELECT
            PatientId AS Id,
            LTRIM(RTRIM(
                PatientCode + ' - ' +
                FirstName + ' ' +
                ISNULL(LastName, '')
            )) AS Name
        FROM Patients
        WHERE
            CompanyId = @CompanyId
            AND IsActive = 1
        ORDER BY
            FirstName,
            LastName
        """,
                new
                {
                    CompanyId = companyId
                });

        Patients =
            patients
                .Select(x =>
                    new SelectListItem
                    {
                        Value = x.Id.ToString(),
                        Text = x.Name
                    })
                .ToList();

        // Reset on every call so that an admission from an earlier load never carries over.
        Admissions = new();

        if (patientId.HasValue &&
            patientId.Value > 0)
        {
            // Picks one admission: the patient's most recent with status 'Admitted', ordered by
            // date, then time, then id, all descending. The join also requires the patient to be
            // active and in the same company.
            var admission =
                await con.QueryFirstOrDefaultAsync<DropdownItem>(
                    """
                SELECT TOP 1
                    A.PatientAdmissionId AS Id,

                    LTRIM(RTRIM(
                        A.PatientAdmissionNo + ' - ' +
                        P.FirstName + ' ' +
                        ISNULL(P.LastName, '')
                    )) AS Name

                FROM PatientAdmissions A

                INNER JOIN Patients P
                    ON A.PatientId = P.PatientId
                    AND P.CompanyId = A.CompanyId

                WHERE
                    A.CompanyId = @CompanyId
                    AND A.PatientId = @PatientId
                    AND P.IsActive = 1
                    AND A.Status = 'Admitted'

                ORDER BY
                    A.AdmissionDate DESC,
                    A.AdmissionTime DESC,
                    A.PatientAdmissionId DESC
                """,
                    new
                    {
                        CompanyId = companyId,
                        PatientId = patientId.Value
                    });

            if (admission != null)
            {
                Admissions.Add(
                    new SelectListItem
                    {
                        Value = admission.Id.ToString(),
                        Text = admission.Name
                    });
            }
        }

        // When Title is NULL, Title + ' ' is also NULL and ISNULL turns it into an empty string; a
        // title of "Dr." gives "Dr. " before the name.
        var doctors =
            await con.QueryAsync<DropdownItem>(
                """
        SELECT
            DoctorId AS Id,

            ISNULL(Title + ' ', '') +
            DoctorName AS Name

        FROM Doctors

        WHERE
            CompanyId = @CompanyId
            AND IsActive = 1

        ORDER BY
            DoctorName
        """,
                new
                {
                    CompanyId = companyId
                });

        Doctors =
            doctors
                .Select(x =>
                    new SelectListItem
                    {
                        Value = x.Id.ToString(),
                        Text = x.Name
                    })
                .ToList();
    }

    /// <summary>
    /// Row shape shared by the three dropdown queries; a name that is not set stays an empty
    /// string.
    /// </summary>
    public class DropdownItem
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Form and query model in one class; on GET, Dapper fills it from the SELECT by matching
    /// column names.
    /// </summary>
    public class ConsultationInputModel
    {
        public long ConsultationId { get; set; }
        /// <summary>
        /// Filled on GET but never used by POST; all lookups and the UPDATE take the company from
        /// session.
        /// </summary>
        public long CompanyId { get; set; }

        /// <summary>
        /// A long always has a value, so a missing patient binds as 0; the explicit check for zero
        /// or less in OnPostAsync catches it.
        /// </summary>
        [Required]
        public long PatientId { get; set; }

        /// <summary>
        /// Null or zero means no admission is linked, and the admission check is skipped.
        /// </summary>
        public long? PatientAdmissionId { get; set; }

        [Required]
        public long DoctorId { get; set; }

        [Required]
        [DataType(DataType.Date)]
        public DateTime ConsultationDate { get; set; }

        [Required]
        public TimeSpan ConsultationTime { get; set; }

        [StringLength(500)]
        public string? ChiefComplaint { get; set; }

        [StringLength(500)]
        public string? Symptoms { get; set; }

        [StringLength(500)]
        public string? Examination { get; set; }

        [StringLength(500)]
        public string? Diagnosis { get; set; }

        [StringLength(500)]
        public string? TreatmentPlan { get; set; }

        [StringLength(500)]
        public string? Advice { get; set; }

        [StringLength(500)]
        public string? Notes { get; set; }

        /// <summary>
        /// Defaults to "Scheduled" when a new instance is created, but the value is still checked
        /// against the allowed list on POST.
        /// </summary>
        [Required]
        public string Status { get; set; }
            = "Scheduled";
    }
}
