/*
 * Loads one surgery row for the current company into an edit form and writes the edited values
 * back. On GET it fills the dropdown lists, reads the row by id and company, copies its fields
 * into Input, and looks up the service item whose name matches the stored procedure name. On POST
 * it reloads the lists first, reads the row again to confirm it belongs to the company, and checks
 * patient, item, surgeon and times one at a time. It then updates the row, storing the chosen
 * item's name as ProcedureName. The company id comes from a claim or the session; the user id
 * comes from claims, the session or a default.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace TalriVan.Pages.Healthcare.SurgeryOperations;

public class EditModel : PageModel
{
    /// <summary>
    /// Used only by CreateConnection to read the connection string.
    /// </summary>
    private readonly IConfiguration _configuration;

    public EditModel(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Bound from the form on POST and filled from the database on GET. SurgeryId must be posted
    /// back, because OnPostAsync finds the row by it alone.
    /// </summary>
    [BindProperty]
    public SurgeryInputModel Input { get; set; } = new();

    /// <summary>
    /// These lists are not bound, so LoadDropdownsAsync rebuilds them on every request.
    /// </summary>
    public IEnumerable<SelectListItem> Patients { get; set; } = new List<SelectListItem>();
    public IEnumerable<SelectListItem> Admissions { get; set; } = new List<SelectListItem>();
    public IEnumerable<SelectListItem> Doctors { get; set; } = new List<SelectListItem>();
    public IEnumerable<SelectListItem> Anaesthetists { get; set; } = new List<SelectListItem>();
    public IEnumerable<SelectListItem> SurgeryItems { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// The Surgeries table has no ItemId column; ItemId is linked to the stored ProcedureName by
    /// matching item names.
    /// </summary>
    public class SurgeryInputModel
    {
        public long SurgeryId { get; set; }

        public long PatientId { get; set; }

        public long? PatientAdmissionId { get; set; }

        public long ItemId { get; set; }

        public long? SurgeonId { get; set; }

        public long? AnaesthetistId { get; set; }

        public DateTime SurgeryDate { get; set; }

        public TimeSpan? StartTime { get; set; }

        public TimeSpan? EndTime { get; set; }

        public string? Diagnosis { get; set; }

        public string? AnaesthesiaType { get; set; }

        public string? OperationTheatre { get; set; }

        public string? PreOpNotes { get; set; }

        public string? OperationNotes { get; set; }

        public string? PostOpNotes { get; set; }

        /// <summary>
        /// If a post omits Status, it keeps this default and the update writes "Scheduled".
        /// </summary>
        public string Status { get; set; } = "Scheduled";
    }

    /// <summary>
    /// Row shape shared by the GET and POST queries. CompanyId and SurgeryNo are read but never
    /// taken from the form.
    /// </summary>
    private class SurgeryRecord
    {
        public long SurgeryId { get; set; }

        public long CompanyId { get; set; }

        public long PatientId { get; set; }

        public long? PatientAdmissionId { get; set; }

        public long? SurgeonId { get; set; }

        public long? AnaesthetistId { get; set; }

        public DateTime SurgeryDate { get; set; }

        public TimeSpan? StartTime { get; set; }

        public TimeSpan? EndTime { get; set; }

        public string? Diagnosis { get; set; }

        public string? AnaesthesiaType { get; set; }

        public string? OperationTheatre { get; set; }

        public string? PreOpNotes { get; set; }

        public string? OperationNotes { get; set; }

        public string? PostOpNotes { get; set; }

        /// <summary>
        /// Used only in the success message after an update.
        /// </summary>
        public string SurgeryNo { get; set; } = string.Empty;

        /// <summary>
        /// Holds the item name text, which is the only link back to dbo.Items.
        /// </summary>
        public string ProcedureName { get; set; } = string.Empty;

        public string Status { get; set; } = "Scheduled";
    }

    private class ItemRecord
    {
        public long ItemId { get; set; }

        public string ItemName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Dapper fills this from the columns aliased Value and Text in each dropdown query.
    /// </summary>
    private class SelectOption
    {
        public long Value { get; set; }

        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns a connection that has not been opened; Dapper opens a closed connection for each
    /// call and closes it afterwards. A missing or whitespace-only string throws before any query
    /// runs.
    /// </summary>
    private IDbConnection CreateConnection()
    {
        var connectionString = _configuration.GetConnectionString("B2BDB");

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException(
                "The existing database connection string was not found.");
        }

        return new SqlConnection(connectionString);
    }

    /// <summary>
    /// Returns 404 when no row has this id within the caller's company, so rows of other companies
    /// look missing.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(long id)
    {
        // Runs on its own connection, so the lists are ready even when the method returns
        // NotFound.
        await LoadDropdownsAsync();

        using var db = CreateConnection();

        var record = await db.QueryFirstOrDefaultAsync<SurgeryRecord>(
            @"
                SELECT
                    SurgeryId,
                    CompanyId,
                    SurgeryNo,
                    PatientId,
                    PatientAdmissionId,
                    SurgeonId,
                    AnaesthetistId,
                    SurgeryDate,
                    StartTime,
                    EndTime,
                    ProcedureName,
                    Diagnosis,
                    AnaesthesiaType,
                    OperationTheatre,
                    PreOpNotes,
                    OperationNotes,
                    PostOpNotes,
                    Status
                FROM dbo.Surgeries
                WHERE SurgeryId = @SurgeryId
                  AND CompanyId = @CompanyId;
            ",
            new
            {
                SurgeryId = id,
                CompanyId = GetCurrentCompanyId()
            });

        if (record == null)
        {
            return NotFound();
        }

        Input.SurgeryId = record.SurgeryId;
        Input.PatientId = record.PatientId;
        Input.PatientAdmissionId = record.PatientAdmissionId;
        Input.SurgeonId = record.SurgeonId;
        Input.AnaesthetistId = record.AnaesthetistId;
        Input.SurgeryDate = record.SurgeryDate;
        Input.StartTime = record.StartTime;
        Input.EndTime = record.EndTime;
        Input.Diagnosis = record.Diagnosis;
        Input.AnaesthesiaType = record.AnaesthesiaType;
        Input.OperationTheatre = record.OperationTheatre;
        Input.PreOpNotes = record.PreOpNotes;
        Input.OperationNotes = record.OperationNotes;
        Input.PostOpNotes = record.PostOpNotes;
        Input.Status = record.Status;

        // Reverse lookup by name among non-deleted SERVICE items. If ProcedureName is blank or no
        // name matches, ItemId stays 0 and no item is preselected. A post that keeps 0 then fails
        // with "Please select". TOP 1 has no ORDER BY, so with two items named "Appendectomy"
        // either one may be chosen.
        if (!string.IsNullOrWhiteSpace(record.ProcedureName))
        {
            var itemId = await db.QueryFirstOrDefaultAsync<long?>(
                @"
                    SELECT TOP 1 ItemId
                    FROM dbo.Items
                    WHERE CompanyId = @CompanyId
                      AND IsDeleted = 0
                      AND ItemType = 'SERVICE'
                      AND ItemName = @ItemName;
                ",
                new
                {
                    CompanyId = record.CompanyId,
                    ItemName = record.ProcedureName
                });

            Input.ItemId = itemId ?? 0;
        }

        return Page();
    }

    /// <summary>
    /// Every exit before the update returns Page() with the lists already loaded, so the form can
    /// render again with errors.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        // Runs first because each early return Page() below needs the lists filled.
        await LoadDropdownsAsync();

        // Catches binding failures, such as a date that cannot be parsed, before any query runs.
        if (!ModelState.IsValid)
        {
            return Page();
        }

        using var db = CreateConnection();

        // Reads the row again so a posted SurgeryId from another company ends in 404. From here
        // on, the CompanyId used is the one on this row.
        var existing = await db.QueryFirstOrDefaultAsync<SurgeryRecord>(
            @"
                SELECT
                    SurgeryId,
                    CompanyId,
                    SurgeryNo,
                    PatientId,
                    PatientAdmissionId,
                    SurgeonId,
                    AnaesthetistId,
                    SurgeryDate,
                    StartTime,
                    EndTime,
                    ProcedureName,
                    Diagnosis,
                    AnaesthesiaType,
                    OperationTheatre,
                    PreOpNotes,
                    OperationNotes,
                    PostOpNotes,
                    Status
                FROM dbo.Surgeries
                WHERE SurgeryId = @SurgeryId
                  AND CompanyId = @CompanyId;
            ",
            new
            {
                SurgeryId = Input.SurgeryId,
                CompanyId = GetCurrentCompanyId()
            });

        if (existing == null)
        {
            return NotFound();
        }

        // The checks run in order and the first failure returns, so the user sees one error at a
        // time.
        if (Input.PatientId <= 0)
        {
            ModelState.AddModelError("Input.PatientId",
                "Please select a patient.");
            return Page();
        }

        if (Input.ItemId <= 0)
        {
            ModelState.AddModelError("Input.ItemId",
                "Please select a surgery / procedure.");
            return Page();
        }

        // Accepts any non-deleted item of the company, whatever its ItemType or IsActive value.
        // The dropdown lists only active SERVICE items.
        var selectedItem = await db.QueryFirstOrDefaultAsync<ItemRecord>(
            @"
                SELECT TOP 1
                    ItemId,
                    ItemName
                FROM dbo.Items
                WHERE ItemId = @ItemId
                  AND CompanyId = @CompanyId
                  AND IsDeleted = 0;
            ",
            new
            {
                ItemId = Input.ItemId,
                CompanyId = existing.CompanyId
            });

        if (selectedItem == null)
        {
            ModelState.AddModelError("Input.ItemId",
                "The selected surgery / procedure was not found.");
            return Page();
        }

        // Surgeon is required although the property is nullable; anaesthetist may stay empty.
        if (Input.SurgeonId == null || Input.SurgeonId <= 0)
        {
            ModelState.AddModelError("Input.SurgeonId",
                "Please select a surgeon.");
            return Page();
        }

        // Compared only when both times are given. Equal times fail: 09:00 to 09:00 is rejected,
        // while 09:00 to 09:30 passes. TimeSpan has no date, so 23:00 to 01:00 is rejected too.
        if (Input.StartTime != null && Input.EndTime != null)
        {
            if (Input.EndTime <= Input.StartTime)
            {
                ModelState.AddModelError("Input.EndTime",
                    "End time must be later than start time.");
                return Page();
            }
        }

        // Written to UpdatedBy below.
        var userId = GetCurrentUserId();

        // Only the columns listed in SET change; the patient, admission, surgery number and
        // company keep their stored values. UpdatedAt is stamped with the database server's UTC
        // clock.
        var rows = await db.ExecuteAsync(
            @"
                UPDATE dbo.Surgeries
                SET
                                    SurgeonId = @SurgeonId,
                    AnaesthetistId = @AnaesthetistId,

                    SurgeryDate = @SurgeryDate,
                    StartTime = @StartTime,
                    EndTime = @EndTime,

                    ProcedureName = @ProcedureName,
                    Diagnosis = @Diagnosis,
                    AnaesthesiaType = @AnaesthesiaType,
                    OperationTheatre = @OperationTheatre,

                    PreOpNotes = @PreOpNotes,
                    OperationNotes = @OperationNotes,
                    PostOpNotes = @PostOpNotes,

                    Status = @Status,

                    UpdatedAt = SYSUTCDATETIME(),
                    UpdatedBy = @UpdatedBy

                WHERE SurgeryId = @SurgeryId
                  AND CompanyId = @CompanyId;
            ",
            new
            {
                Input.SurgeryId,
                existing.CompanyId,
                Input.SurgeonId,
                Input.AnaesthetistId,
                Input.SurgeryDate,
                Input.StartTime,
                Input.EndTime,
                ProcedureName = selectedItem.ItemName,
                Input.Diagnosis,
                Input.AnaesthesiaType,
                Input.OperationTheatre,
                Input.PreOpNotes,
                Input.OperationNotes,
                Input.PostOpNotes,
                Input.Status,
                UpdatedBy = userId
            });

        // Zero rows means no row matched id and company at update time, for example if the row was
        // deleted after the earlier read.
        if (rows == 0)
        {
            ModelState.AddModelError(string.Empty,
                "The surgery could not be updated.");
            return Page();
        }

        // TempData keeps the message across the redirect into the next request.
        TempData["SuccessMessage"] =
            "Surgery " + existing.SurgeryNo + " updated successfully.";

        return RedirectToPage("./Index");
    }

    /// <summary>
    /// Runs four company-scoped queries on one connection and turns each result into
    /// SelectListItems whose Value is the numeric id as text.
    /// </summary>
    private async Task LoadDropdownsAsync()
    {
        using var db = CreateConnection();

        var companyId = GetCurrentCompanyId();

        // ISNULL protects the name parts. A NULL PatientCode still makes the whole Text NULL under
        // SQL Server's default concatenation rules.
        var patients = await db.QueryAsync<SelectOption>(
            @"
    SELECT
        PatientId AS Value,
        PatientCode + ' - ' +
        ISNULL(FirstName, '') + ' ' +
        ISNULL(LastName, '') AS Text
    FROM dbo.Patients
    WHERE CompanyId = @CompanyId
    ORDER BY FirstName, LastName;
",
            new { CompanyId = companyId });

        Patients = patients.Select(x =>
            new SelectListItem
            {
                Value = x.Value.ToString(),
                Text = x.Text
            }).ToList();

        // Lists admissions of all patients, not only the selected one, newest admission date
        // first.
        var admissions = await db.QueryAsync<SelectOption>(
            @"
    SELECT
        a.PatientAdmissionId AS Value,

        a.PatientAdmissionNo +
        ' - ' +
        ISNULL(p.FirstName, '') + ' ' +
        ISNULL(p.LastName, '') AS Text

    FROM dbo.PatientAdmissions a

    INNER JOIN dbo.Patients p
        ON p.PatientId = a.PatientId

    WHERE a.CompanyId = @CompanyId

    ORDER BY a.AdmissionDate DESC;
",
            new { CompanyId = companyId });

        Admissions = admissions.Select(x =>
            new SelectListItem
            {
                Value = x.Value.ToString(),
                Text = x.Text
            }).ToList();

        // Only active doctors are listed. A stored surgeon who is no longer active has no matching
        // option.
        var doctors = await db.QueryAsync<SelectOption>(
            @"
    SELECT
        d.DoctorId AS Value,
        d.DoctorName AS Text
    FROM dbo.Doctors d
    WHERE d.CompanyId = @CompanyId
      AND d.IsActive = 1
    ORDER BY d.DoctorName;
",
            new { CompanyId = companyId });

        Doctors = doctors.Select(x =>
            new SelectListItem
            {
                Value = x.Value.ToString(),
                Text = x.Text
            }).ToList();

        // Built from the same doctor rows. Dapper's QueryAsync buffers by default, so enumerating
        // doctors a second time does not run the query again.
        Anaesthetists = doctors.Select(x =>
            new SelectListItem
            {
                Value = x.Value.ToString(),
                Text = x.Text
            }).ToList();

        // The SKU prefix is added only when SKU is non-empty: SKU "SRG-01" with name
        // "Appendectomy" gives "SRG-01 - Appendectomy", and a NULL or empty SKU gives
        // "Appendectomy".
        var surgeryItems = await db.QueryAsync<SelectOption>(
            @"
                SELECT
                    ItemId AS Value,
                    ISNULL(SKU, '') +
                    CASE
                        WHEN SKU IS NOT NULL
                             AND SKU <> ''
                        THEN ' - '
                        ELSE ''
                    END +
                    ItemName AS Text

                FROM dbo.Items

                WHERE CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND IsActive = 1
                  AND ItemType = 'SERVICE'

                ORDER BY ItemName;
            ",
            new
            {
                CompanyId = companyId
            });

        SurgeryItems = surgeryItems.Select(x =>
            new SelectListItem
            {
                Value = x.Value.ToString(),
                Text = x.Text
            })
        .ToList();
    }

    /// <summary>
    /// Tries the CompanyId claim first, then the session value. A missing, non-numeric, zero or
    /// negative value falls through to the next source. If neither source yields a positive number,
    /// it throws, so the request fails instead of querying without a company.
    /// </summary>
    private long GetCurrentCompanyId()
    {
        var claimValue = User.FindFirst("CompanyId")?.Value;

        if (long.TryParse(claimValue, out var claimCompanyId) &&
            claimCompanyId > 0)
        {
            return claimCompanyId;
        }

        var sessionValue = HttpContext.Session.GetString("CompanyId");

        if (long.TryParse(sessionValue, out var sessionCompanyId) &&
            sessionCompanyId > 0)
        {
            return sessionCompanyId;
        }

        throw new InvalidOperationException(
            "CompanyId was not found for the current user.");
    }

    /// <summary>
    /// Tries the UserId claim, then the standard name-identifier claim, then the session. Unlike
    /// the company lookup it never throws, and returns 1 when no source yields a positive number.
    /// </summary>
    private long GetCurrentUserId()
    {
        var claimValue = User.FindFirst("UserId")?.Value;

        if (long.TryParse(claimValue, out var claimUserId) &&
            claimUserId > 0)
        {
            return claimUserId;
        }

        var fallbackClaim = User.FindFirst(
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

        if (long.TryParse(fallbackClaim, out var fallbackUserId) &&
            fallbackUserId > 0)
        {
            return fallbackUserId;
        }

        var sessionValue = HttpContext.Session.GetString("UserId");

        if (long.TryParse(sessionValue, out var sessionUserId) &&
            sessionUserId > 0)
        {
            return sessionUserId;
        }

        return 1;
    }
}
