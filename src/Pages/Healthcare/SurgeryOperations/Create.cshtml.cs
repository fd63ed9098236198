/*
 * Lets a user create a surgery record for one patient of the current company, priced from a chosen
 * procedure item. The GET handler fills defaults and the select lists, and a JSON handler returns
 * the patient's latest open admission. The POST handler checks the form and then checks each
 * chosen id against the database in that company. It inserts the surgery in a transaction, rolls
 * it back when the patient has no customer link, and after the commit asks InvoiceService for a
 * bill when the item has a positive price. Each handler resolves the company through GetCompanyId
 * and opens its own "B2BDB" connection, and LoadDropdownsAsync runs before every Page() return so
 * the redisplayed form has its lists and selections.
 */
using System.Data;
using System.Threading.Tasks;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Dapper;


namespace TalriVan.Pages.Healthcare.SurgeryOperations
{
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Read on every handler call to get the "B2BDB" connection string; a missing or blank
        /// value makes the handler throw rather than return a page.
        /// </summary>
        private readonly IConfiguration _configuration;
        // ============================================================
        // Input Binding
        // ============================================================
        private readonly InvoiceService _invoiceService;
        /// <summary>
        /// Bound only on POST, because BindProperty without SupportsGet skips GET requests, so
        /// OnGetAsync and the JSON handler see the fresh instance from the initializer.
        /// </summary>
        [BindProperty]
        public SurgeryInputModel Input { get; set; } = new();

        // ============================================================
        // Dropdown Lists
        // ============================================================

        public List<SelectListItem> Patients { get; set; } = new();

        /// <summary>
        /// Filled by LoadDropdownsAsync with active doctors of the company; the surgeon field is
        /// chosen from this list.
        /// </summary>
        public List<SelectListItem> Doctors { get; set; } = new();

        /// <summary>
        /// Built from the same doctor rows as Doctors but as separate SelectListItem objects, so
        /// marking a surgeon as selected does not mark the same entry here.
        /// </summary>
        public List<SelectListItem> Anaesthetists { get; set; } = new();

        /// <summary>
        /// Items whose category name reads as surgery; the POST handler reads the chosen item's
        /// name and price.
        /// </summary>
        public List<SelectListItem> SurgeryItems { get; set; } = new();

        // ============================================================
        // Constructor
        // ============================================================

        public CreateModel(
    IConfiguration configuration,
    InvoiceService invoiceService)
        {
            // Both dependencies come from dependency injection; InvoiceService is used only after
            // a surgery has been committed.
            _configuration = configuration;
            _invoiceService = invoiceService;
        }


        // ============================================================
        // GET
        // ============================================================

        public async Task<IActionResult> OnGetAsync()
        {
            // A result of 0 means neither the session nor the claims held a positive company id.
            var companyId = GetCompanyId();

            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            // These defaults appear only on first display; a POST uses whatever the form sends
            // back.
            Input.SurgeryDate = DateTime.Today;
            Input.Status = "Scheduled";

            // Select values stay unset here because Input ids are still 0 or null, and SelectValue
            // skips those.
            await LoadDropdownsAsync(companyId);

            return Page();
        }

        /// <summary>
        /// Called by Razor Pages handler naming as the "CurrentAdmission" GET handler, so the form
        /// can fetch admission details as JSON once a patient is picked.
        /// </summary>
        public async Task<JsonResult> OnGetCurrentAdmissionAsync(long patientId)
        {
            long companyId = GetCompanyId();

            // A JSON null body is the single "nothing to show" answer for a bad company, a bad
            // patient id, an unknown patient or no open admission.
            if (companyId <= 0 || patientId <= 0)
            {
                return new JsonResult(null);
            }

            string connectionString =
                _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found.");
            }

            await using SqlConnection con =
                new SqlConnection(connectionString);

            await con.OpenAsync();

            // Confirms the patient belongs to the session's company before any admission data is
            // read, so ids from other companies give null.
            int patientExists = await con.ExecuteScalarAsync<int>(
                @"
            SELECT COUNT(1)
            FROM Patients
            WHERE PatientId = @PatientId
              AND CompanyId = @CompanyId;
            ",
                new
                {
                    PatientId = patientId,
                    CompanyId = companyId
                });

            if (patientExists == 0)
            {
                return new JsonResult(null);
            }

            // Only 'Admitted' rows count. When a patient has several, date, then time, then id
            // pick the newest, so two admissions on one day resolve by time and then by the higher
            // id.
            var currentAdmission = await con.QueryFirstOrDefaultAsync(
                @"
        SELECT TOP 1

            A.PatientAdmissionId,
            A.PatientAdmissionNo,
            A.PatientId,

            P.PatientCode,
            P.FirstName,
            P.LastName,

            A.AdmissionDate,
            A.Status

        FROM PatientAdmissions A

        INNER JOIN Patients P
            ON A.PatientId = P.PatientId
            AND P.CompanyId = A.CompanyId

        WHERE
            A.CompanyId = @CompanyId
            AND A.PatientId = @PatientId
            AND A.Status = 'Admitted'

        ORDER BY
            A.AdmissionDate DESC,
            A.AdmissionTime DESC,
            A.PatientAdmissionId DESC;
    ",
                new
                {
                    CompanyId = companyId,
                    PatientId = patientId
                });

            // No open admission is not an error; the client gets null just as for an unknown
            // patient.
            if (currentAdmission == null)
            {
                return new JsonResult(null);
            }

            // Member access binds tighter than +, so Trim applies only to the last-name piece. An
            // admission number ADM1, code PC1, names First and Last and status Admitted give "ADM1
            // - PC1 - First Last (Admitted)".
            return new JsonResult(new
            {
                patientAdmissionId = (long)currentAdmission.PatientAdmissionId,
                patientAdmissionNo = (string)currentAdmission.PatientAdmissionNo,
                patientId = (long)currentAdmission.PatientId,
                status = (string)currentAdmission.Status,
                displayText =
                    $"{currentAdmission.PatientAdmissionNo} - " +
                    $"{currentAdmission.PatientCode} - " +
                    $"{currentAdmission.FirstName} " +
                    $"{currentAdmission.LastName}".Trim() +
                    $" ({currentAdmission.Status})"
            });
        }

        // ============================================================
        // POST
        // ============================================================

        public async Task<IActionResult> OnPostAsync()
        {
            long companyId = GetCompanyId();
            // The session stores the user as an int; null here makes CreatedBy and the invoice
            // user fall back to 1.
            long? userId = HttpContext.Session.GetInt32("UserId");

            // Runs before any validation so a session without a company never reaches the
            // database.
            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            // Unbound or missing ids arrive as 0, so a check for values of zero or below catches
            // an empty selection.
            if (Input.PatientId <= 0)
            {
                ModelState.AddModelError(
                    "Input.PatientId",
                    "Please select a patient.");
            }

            if (Input.ItemId <= 0)
            {
                ModelState.AddModelError(
                    "Input.ItemId",
                    "Please select a surgery / procedure.");
            }
            // A posted 0 or negative surgeon id means "none", so it becomes null and neither the
            // surgeon check nor SelectValue treats it as a choice.
            if (Input.SurgeonId.HasValue &&
       Input.SurgeonId.Value <= 0)
            {
                Input.SurgeonId = null;
            }
            // DateTime's default value stays in place when the form sends no date, so it marks a
            // missing date.
            if (Input.SurgeryDate == default)
            {
                ModelState.AddModelError(
                    "Input.SurgeryDate",
                    "Please select the surgery date.");
            }

            // All field errors are gathered before this return, so the user sees every form-level
            // problem at once, and the database is not opened for a form that fails them.
            if (!ModelState.IsValid)
            {
                await LoadDropdownsAsync(companyId);
                return Page();
            }

            string connectionString =
                _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found.");
            }
            
            await using SqlConnection con = new SqlConnection(connectionString);
            
            // The database checks below return on the first failure, each with its own message and
            // the reloaded lists, so only one database error shows per submit.
            await con.OpenAsync();

            // --------------------------------------------------------
            // Validate selected surgery item
            // Only active item from current company.
            // --------------------------------------------------------

            var selectedItem = await con.QueryFirstOrDefaultAsync<ItemModel>(
                @"
SELECT
    i.ItemId,
    i.ItemName,
    i.SKU,
    i.DefaultPrice,
    i.TaxPercent
FROM Items i
WHERE
    i.ItemId = @ItemId
    AND i.CompanyId = @CompanyId
    AND i.IsActive = 1
    AND i.IsDeleted = 0;
",
                new
                {
                    ItemId = Input.ItemId,
                    CompanyId = companyId
                });

            // This lookup checks only company, IsActive and IsDeleted, and the row it returns
            // supplies both ProcedureName and the invoice price later.
            if (selectedItem == null)
            {
                ModelState.AddModelError(
                    "Input.ItemId",
                    "Selected surgery / procedure was not found.");

                await LoadDropdownsAsync(companyId);
                return Page();
            }

            // --------------------------------------------------------
            // Validate selected patient
            // --------------------------------------------------------

            var patientExists = await con.ExecuteScalarAsync<int>(
                @"
SELECT COUNT(1)
FROM Patients
WHERE
    PatientId = @PatientId
    AND CompanyId = @CompanyId;
",
                new
                {
                    PatientId = Input.PatientId,
                    CompanyId = companyId
                });

            // Repeats the company scoping of the JSON handler, because the posted id can differ
            // from the one the page looked up.
            if (patientExists == 0)
            {
                ModelState.AddModelError(
                    "Input.PatientId",
                    "Selected patient was not found.");

                await LoadDropdownsAsync(companyId);
                return Page();
            }

            // --------------------------------------------------------
            // Validate selected admission
            // --------------------------------------------------------

            if (Input.PatientAdmissionId.HasValue &&
                Input.PatientAdmissionId.Value > 0)
            {
                // The admission must be open, must belong to the posted patient and must sit in
                // the same company; an id of zero or below skips this check and is stored as null.
                var admissionExists = await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(1)
FROM PatientAdmissions
WHERE
    PatientAdmissionId = @PatientAdmissionId
    AND PatientId = @PatientId
    AND CompanyId = @CompanyId
    AND Status = 'Admitted';
",
                    new
                    {
                        PatientAdmissionId = Input.PatientAdmissionId.Value,
                        PatientId = Input.PatientId,
                        CompanyId = companyId
                    });

                if (admissionExists == 0)
                {
                    ModelState.AddModelError(
                        "Input.PatientAdmissionId",
                        "Selected admission does not belong to this patient.");

                    await LoadDropdownsAsync(companyId);
                    return Page();
                }
            }

            // --------------------------------------------------------
            // Validate selected surgeon
            // --------------------------------------------------------

            if (Input.SurgeonId.HasValue &&
                Input.SurgeonId.Value > 0)
            {
                // The surgeon and anaesthetist checks only need the doctor to exist in the
                // company; unlike the dropdown query they do not filter on IsActive.
                var surgeonExists = await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(1)
FROM Doctors
WHERE
    DoctorId = @DoctorId
    AND CompanyId = @CompanyId;
",
                    new
                    {
                        DoctorId = Input.SurgeonId.Value,
                        CompanyId = companyId
                    });

                if (surgeonExists == 0)
                {
                    ModelState.AddModelError(
                        "Input.SurgeonId",
                        "Selected surgeon was not found.");

                    await LoadDropdownsAsync(companyId);
                    return Page();
                }
            }

            // --------------------------------------------------------
            // Validate selected anaesthetist
            // --------------------------------------------------------

            if (Input.AnaesthetistId.HasValue &&
                Input.AnaesthetistId.Value > 0)
            {
                // The same doctor id may be sent as both surgeon and anaesthetist; no check here
                // compares the two.
                var anaesthetistExists = await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(1)
FROM Doctors
WHERE
    DoctorId = @DoctorId
    AND CompanyId = @CompanyId;
",
                    new
                    {
                        DoctorId = Input.AnaesthetistId.Value,
                        CompanyId = companyId
                    });

                if (anaesthetistExists == 0)
                {
                    ModelState.AddModelError(
                        "Input.AnaesthetistId",
                        "Selected anaesthetist was not found.");

                    await LoadDropdownsAsync(companyId);
                    return Page();
                }
            }

            // --------------------------------------------------------
            // Generate Surgery Number
            // --------------------------------------------------------

            string surgeryNo =
                "SUR" + DateTime.Now.ToString("yyyyMMddHHmmssfff");

            // The transaction covers the insert and the customer check, so a patient without a
            // customer leaves no surgery row behind.
            await using var transaction =
                await con.BeginTransactionAsync();

            // --------------------------------------------------------
            // Insert Surgery
            // --------------------------------------------------------
            long surgeryId = await con.ExecuteScalarAsync<long>(
                @"
INSERT INTO Surgeries
(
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
    Status,
    CreatedAt,
    CreatedBy
)
VALUES
(
    @CompanyId,
    @SurgeryNo,
    @PatientId,
    @PatientAdmissionId,
    @SurgeonId,
    @AnaesthetistId,
    @SurgeryDate,
    @StartTime,
    @EndTime,
    @ProcedureName,
    @Diagnosis,
    @AnaesthesiaType,
    @OperationTheatre,
    @PreOpNotes,
    @OperationNotes,
    @PostOpNotes,
    @Status,
    SYSUTCDATETIME(),
    @CreatedBy
);

SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
",
                new
                {
                    CompanyId = companyId,
                    SurgeryNo = surgeryNo,

                    PatientId = Input.PatientId,

                    PatientAdmissionId =
                        Input.PatientAdmissionId.HasValue &&
                        Input.PatientAdmissionId.Value > 0
                            ? Input.PatientAdmissionId.Value
                            : (long?)null,

                    SurgeonId =
                        Input.SurgeonId.HasValue &&
                        Input.SurgeonId.Value > 0
                            ? Input.SurgeonId.Value
                            : (long?)null,

                    AnaesthetistId =
                        Input.AnaesthetistId.HasValue &&
                        Input.AnaesthetistId.Value > 0
                            ? Input.AnaesthetistId.Value
                            : (long?)null,

                    SurgeryDate = Input.SurgeryDate.Date,
                    StartTime = Input.StartTime,
                    EndTime = Input.EndTime,

                    ProcedureName = selectedItem.ItemName.Trim(),

                    Diagnosis = Clean(Input.Diagnosis),
                    AnaesthesiaType = Clean(Input.AnaesthesiaType),
                    OperationTheatre = Clean(Input.OperationTheatre),
                    PreOpNotes = Clean(Input.PreOpNotes),
                    OperationNotes = Clean(Input.OperationNotes),
                    PostOpNotes = Clean(Input.PostOpNotes),

                    Status = string.IsNullOrWhiteSpace(Input.Status)
                        ? "Scheduled"
                        : Input.Status.Trim(),

                    CreatedBy = userId ?? 1
                }, transaction);

            // The transaction is passed because SqlClient refuses commands on a connection with a
            // pending local transaction unless the command is enlisted in it. A null result covers
            // both a NULL CustomerId and a missing row.
            var patientCustomerId =
                 await con.ExecuteScalarAsync<long?>(
                     @"
    SELECT CustomerId
    FROM Patients
    WHERE PatientId = @PatientId
      AND CompanyId = @CompanyId;
    ",
                     new
                     {
                         PatientId = Input.PatientId,
                         CompanyId = companyId
                     }, transaction);

            // Rolling back undoes the insert above, so the surgery number just generated is never
            // saved and the form reloads with a page-level error.
            if (!patientCustomerId.HasValue)
            {
                await transaction.RollbackAsync();

                ModelState.AddModelError(
                    "",
                    "This patient is not linked to a customer. Billing cannot be created.");

                await LoadDropdownsAsync(companyId);
                return Page();
            }

            // After this commit the surgery is saved even if invoice generation later throws,
            // because the call below runs outside the transaction.
            await transaction.CommitAsync();

            // A NULL DefaultPrice becomes 0, so items without a price create the surgery but no
            // invoice.
            decimal servicePrice =
       selectedItem.DefaultPrice ?? 0m;

            if (servicePrice > 0)
            {
                // Bills a quantity of 1 at the item's default price. The raw PatientAdmissionId is
                // passed here rather than the null-mapped value used in the insert.
                await _invoiceService
                    .GenerateHealthcareInvoiceAsync(
                        companyId,
                        Input.PatientId,
                        Input.PatientAdmissionId,
                        Input.ItemId,
                        1,
                        servicePrice,
                        userId ?? 1
                    );
            }
            // TempData keeps the message across the redirect so the Index page can show it once.
            TempData["SuccessMessage"] =
                "Surgery " + surgeryNo + " created successfully.";

            // Redirecting after a successful POST means a browser refresh does not submit the form
            // again.
            return RedirectToPage("./Index");
        }

        // ============================================================
        // Dropdown Loader
        // ============================================================

        private async Task LoadDropdownsAsync(long companyId)
        {
            // Leaves every list empty rather than querying without a company, so the page can
            // still render.
            if (companyId <= 0)
            {
                return;
            }

            string connectionString =
                _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found.");
            }

            await using SqlConnection con =
                new SqlConnection(connectionString);

            // This connection is separate from any the caller has open, so the lists read
            // committed data even while a POST handler holds its own connection.
            await con.OpenAsync();

            // --------------------------------------------------------
            // Patients
            // --------------------------------------------------------

            var patients = await con.QueryAsync<PatientDropdownModel>(
                @"
SELECT
    PatientId,
    PatientCode,

    LTRIM(RTRIM(
        ISNULL(FirstName, '') +
        CASE
            WHEN ISNULL(MiddleName, '') <> ''
                THEN ' ' + MiddleName
            ELSE ''
        END +
        CASE
            WHEN ISNULL(LastName, '') <> ''
                THEN ' ' + LastName
            ELSE ''
        END
    )) AS PatientName

FROM Patients

WHERE CompanyId = @CompanyId

ORDER BY
    PatientId desc;
",
                new
                {
                    CompanyId = companyId
                });

            // A patient with code PC1 and names First, NULL and Last shows as "PC1 - First Last";
            // without a code it shows "First Last". The query skips empty parts, so no double
            // spaces appear.
            Patients = patients
                .Select(x => new SelectListItem
                {
                    Value = x.PatientId.ToString(),
                    Text = string.IsNullOrWhiteSpace(x.PatientCode)
                        ? x.PatientName ?? ""
                        : x.PatientCode + " - " + x.PatientName
                })
                .ToList();

            // --------------------------------------------------------
            // Doctors
            // --------------------------------------------------------

            var doctors = await con.QueryAsync<DoctorDropdownModel>(
                @"
SELECT
    DoctorId,
    DoctorName

FROM Doctors

WHERE CompanyId = @CompanyId
  AND IsActive = 1

ORDER BY
    DoctorName;
",
                new
                {
                    CompanyId = companyId
                });

            // Only active doctors are listed, ordered by name, so an inactive doctor already
            // stored on a surgery does not appear here.
            Doctors = doctors
                .Select(x => new SelectListItem
                {
                    Value = x.DoctorId.ToString(),
                    Text = x.DoctorName ?? ""
                })
                .ToList();

            // Same doctor list is used for surgeon and anaesthetist.
            Anaesthetists = doctors
                .Select(x => new SelectListItem
                {
                    Value = x.DoctorId.ToString(),
                    Text = x.DoctorName ?? ""
                })
                .ToList();

            // --------------------------------------------------------
            // Surgery Items
            // Pick from Items where category name means surgery.
            // --------------------------------------------------------

            var surgeryItems = await con.QueryAsync<SurgeryItemDropdownModel>(
                @"
SELECT
    i.ItemId,
    i.ItemName,
    i.SKU,
    i.DefaultPrice,
    i.TaxPercent

FROM Items i

INNER JOIN Categories c
    ON c.CategoryId = i.CategoryId
    AND c.CompanyId = i.CompanyId

WHERE
    i.CompanyId = @CompanyId

    AND i.IsActive = 1

    AND i.IsDeleted = 0

    AND LOWER(LTRIM(RTRIM(c.CategoryName)))
        IN
        (
            'surgery',
            'surgeries',
            'surgical',
            'operation',
            'operations'
        )

ORDER BY
    i.ItemName;
",
                new
                {
                    CompanyId = companyId
                });

            // A SKU of S1 with item name Knee shows as "S1 - Knee"; a blank SKU shows just the
            // item name.
            SurgeryItems = surgeryItems
                .Select(x => new SelectListItem
                {
                    Value = x.ItemId.ToString(),
                    Text = string.IsNullOrWhiteSpace(x.SKU)
                        ? x.ItemName ?? ""
                        : x.SKU + " - " + x.ItemName
                })
                .ToList();

            // Runs after all lists are rebuilt so a redisplayed POST keeps the user's choices; the
            // admission id has no list here and is not reselected.
            SelectValue(Patients, Input.PatientId);
            // Doctors and Anaesthetists hold separate SelectListItem objects, so each gets its own
            // selected entry even when both ids are equal.
            SelectValue(Doctors, Input.SurgeonId);
            SelectValue(Anaesthetists, Input.AnaesthetistId);
            SelectValue(SurgeryItems, Input.ItemId);
        }

        // ============================================================
        // Helpers
        // ============================================================

        private static void SelectValue(
            List<SelectListItem> items,
            long? value)
        {
            // Null, zero and negative values mean no choice, so every item keeps Selected false
            // from its fresh creation.
            if (!value.HasValue || value.Value <= 0)
            {
                return;
            }

            // SelectListItem values are strings, so the id is turned into text for comparison; an
            // id of 42 matches only the item whose Value is "42".
            string selectedValue = value.Value.ToString();

            foreach (var item in items)
            {
                // Sets Selected on every item, true only for an exact match, so at most one item
                // per list ends up selected when values are unique.
                item.Selected = item.Value == selectedValue;
            }
        }

        /// <summary>
        /// The session is read first and the "CompanyId" claim second; a missing, non-numeric, zero
        /// or negative value at one source falls through to the next, and 0 is returned when both
        /// fail.
        /// </summary>
        private long GetCompanyId()
        {
            string sessionCompanyId =
                HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(sessionCompanyId, out long companyId) &&
                companyId > 0)
            {
                return companyId;
            }

            var claimCompanyId =
                User.FindFirst("CompanyId")?.Value;

            if (long.TryParse(claimCompanyId, out companyId) &&
                companyId > 0)
            {
                return companyId;
            }

            // No company in session or claims.
            return 0;
        }

        /// <summary>
        /// Blank optional text is stored as NULL instead of an empty string; "  notes  " becomes
        /// "notes" and "   " becomes null.
        /// </summary>
        private static string? Clean(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Trim();
        }

        // ============================================================
        // Input Model
        // ============================================================

        public class SurgeryInputModel
        {
            /// <summary>
            /// A value of 0 means no patient was picked and is caught by the POST checks.
            /// </summary>
            public long PatientId { get; set; }

            /// <summary>
            /// Null or a value of zero or below means the surgery is not tied to an admission; a
            /// positive value must point to an open admission of the same patient.
            /// </summary>
            public long? PatientAdmissionId { get; set; }

            // Selected from Items, not free text.
            public long ItemId { get; set; }

            /// <summary>
            /// Values of zero or below are reset to null in the POST handler before validation.
            /// </summary>
            public long? SurgeonId { get; set; }

            /// <summary>
            /// Only positive values are checked and stored; anything else is stored as null.
            /// </summary>
            public long? AnaesthetistId { get; set; }

            /// <summary>
            /// Only the date part is stored; any time portion is dropped by .Date in the insert.
            /// </summary>
            public DateTime SurgeryDate { get; set; }

            /// <summary>
            /// Stored as posted; no step compares StartTime with EndTime.
            /// </summary>
            public TimeSpan? StartTime { get; set; }

            public TimeSpan? EndTime { get; set; }

            public string? Diagnosis { get; set; }

            public string? AnaesthesiaType { get; set; }

            public string? OperationTheatre { get; set; }

            public string? PreOpNotes { get; set; }

            public string? OperationNotes { get; set; }

            public string? PostOpNotes { get; set; }

            /// <summary>
            /// Blank or missing text is stored as "Scheduled"; any other value is trimmed and
            /// stored as is.
            /// </summary>
            public string? Status { get; set; }
        }

        /// <summary>
        /// Dapper maps the patient query's columns by name, and PatientName is the SQL-built full
        /// name.
        /// </summary>
        private class PatientDropdownModel
        {
            public long PatientId { get; set; }

            public string? PatientCode { get; set; }

            public string? PatientName { get; set; }
        }

        private class DoctorDropdownModel
        {
            public long DoctorId { get; set; }

            public string? DoctorName { get; set; }
        }

        /// <summary>
        /// DefaultPrice is nullable because the POST handler maps NULL to 0 and skips billing in
        /// that case.
        /// </summary>
        private class ItemModel
        {
            public long ItemId { get; set; }

            public string? ItemName { get; set; }

            public string? SKU { get; set; }

            public decimal? DefaultPrice { get; set; }

            public decimal TaxPercent { get; set; }
        }

        /// <summary>
        /// Only ItemId, ItemName and SKU feed the dropdown text; the price columns are read but not
        /// shown.
        /// </summary>
        private class SurgeryItemDropdownModel
        {
            public long ItemId { get; set; }

            public string? ItemName { get; set; }

            public string? SKU { get; set; }

            public decimal? DefaultPrice { get; set; }

            public decimal TaxPercent { get; set; }
        }
    }
}
