/*
 * Runs a two-step hospital discharge for the company stored in the session. The GET handler loads
 * one admission with its patient, doctor, department, room and bed names, stops if it is already
 * discharged, and pre-fills the discharge date, time and condition. The POST handler checks
 * session, permission and form rules, then does all of the following in one database transaction:
 * re-checks the admission, reserves the next discharge number, inserts the discharge and its
 * medical record, and marks the admission discharged. Only after that commit does it try to bill a
 * discharge charge, and a billing failure changes the message shown but never undoes the
 * discharge.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Healthcare.Discharge
{
    /// <summary>
    /// Both handlers take the company from session key "CompanyId", and every SQL statement filters
    /// on it, so one company never reads or changes another company's admissions or discharges.
    /// </summary>
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        private readonly InvoiceService _invoiceService;

        /// <summary>
        /// On POST the posted form fills this; on GET it is replaced by the row the admission query
        /// returns.
        /// </summary>
        [BindProperty]
        public DischargeInputModel Discharge { get; set; } = new();

        public CreateModel(
            IConfiguration config,
            PermissionService permissionService,
            InvoiceService invoiceService)
        {
            _config = config;
            _permissionService = permissionService;
            _invoiceService = invoiceService;
        }

        /// <summary>
        /// Takes the admission id from the route or query string; ends on the page with defaults
        /// filled in, or redirects to Login, AccessDenied or Index.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            // A missing or non-positive company id counts as signed out.
            if (!companyId.HasValue || companyId.Value <= 0)
            {
                return RedirectToPage("/Login");
            }

            var hasPermission =
                await _permissionService.HasPermission(HttpContext, "DISCHARGE_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // A missing or blank "B2BDB" connection string is treated as a setup error and thrown,
            // not turned into a redirect.
            var connectionString =
                _config.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found.");
            }

            await using var con =
                new SqlConnection(connectionString);

            await con.OpenAsync();

            // Builds the patient name by adding middle and last names only when they are
            // non-empty, so FirstName "Ann", no middle name and LastName "Lee" gives "Ann Lee"
            // with no double space. Every join is an inner join that also matches CompanyId, so an
            // admission whose patient, doctor, department, room or bed row is missing in that
            // company returns no row at all.
            const string query = @"
SELECT
    A.PatientAdmissionId AS AdmissionId,

    A.PatientAdmissionNo AS AdmissionNo,

    A.PatientId,

    LTRIM(RTRIM(
        ISNULL(P.FirstName, '') +
        CASE
            WHEN ISNULL(P.MiddleName, '') <> ''
                THEN ' ' + P.MiddleName
            ELSE ''
        END +
        CASE
            WHEN ISNULL(P.LastName, '') <> ''
                THEN ' ' + P.LastName
            ELSE ''
        END
    )) AS PatientName,

    A.DoctorId,

    D.DoctorName,

    A.DepartmentId,

    DP.ItemName AS Department,

    A.RoomId,

    RM.CategoryName AS Room,

    A.BedId,

    BD.ItemName AS Bed,

    A.AdmissionDate,

    A.AdmissionTime,

    A.Status

FROM PatientAdmissions A

INNER JOIN Patients P
    ON A.PatientId = P.PatientId
    AND A.CompanyId = P.CompanyId

INNER JOIN Doctors D
    ON A.DoctorId = D.DoctorId
    AND A.CompanyId = D.CompanyId

INNER JOIN Items DP
    ON A.DepartmentId = DP.ItemId
    AND A.CompanyId = DP.CompanyId

INNER JOIN Categories RM
    ON A.RoomId = RM.CategoryId
    AND A.CompanyId = RM.CompanyId

INNER JOIN Items BD
    ON A.BedId = BD.ItemId
    AND A.CompanyId = BD.CompanyId

WHERE
    A.PatientAdmissionId = @Id
    AND A.CompanyId = @CompanyId;
";

            // Dapper maps columns by name, so the aliases in the query (AdmissionId, PatientName,
            // Department, Room, Bed) must match the input model's property names.
            Discharge =
                await con.QueryFirstOrDefaultAsync<DischargeInputModel>(
                    query,
                    new
                    {
                        Id = id,
                        CompanyId = companyId.Value
                    });

            // Covers both an unknown id and an admission with a broken join, as well as one
            // belonging to another company.
            if (Discharge == null)
            {
                return RedirectToPage("Index");
            }

            // The status check ignores case, so "discharged" also redirects.
            if (string.Equals(
                    Discharge.Status,
                    "Discharged",
                    StringComparison.OrdinalIgnoreCase))
            {
                TempData["Warning"] =
                    "This admission has already been discharged.";

                return RedirectToPage("Index");
            }

            // Default suggestions only: today's date, the current time plus five minutes, and the
            // "Recovered" condition, which is the first entry in the POST handler's allowed list.
            Discharge.DischargeDate = DateTime.Today;

            Discharge.DischargeTime =
                DateTime.Now.AddMinutes(5).TimeOfDay;

            Discharge.Condition = "Recovered";

            return Page();
        }

        /// <summary>
        /// Revalidates everything from the form, because the posted model is not reloaded from the
        /// database. When it returns Page() on an error, display fields such as PatientName hold
        /// only what the form posted.
        /// </summary>
        public async Task<IActionResult>
            OnPostAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            var userId =
                HttpContext.Session.GetInt32("UserId");

            // Both company and user are required on POST, because the user id is written to
            // CreatedBy and UpdatedBy.
            if (!companyId.HasValue || companyId.Value <= 0)
            {
                return RedirectToPage("/Login");
            }

            if (!userId.HasValue || userId.Value <= 0)
            {
                return RedirectToPage("/Login");
            }

            // Permission is checked again on POST, so a user cannot get past it by posting
            // directly without loading the GET page.
            var hasPermission =
                await _permissionService.HasPermission(
                    HttpContext,
                    "DISCHARGE_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Trimming comes before validation, so a condition of only spaces becomes "" and fails
            // the required check. The optional text fields stay null when null and are otherwise
            // stored trimmed.
            Discharge.Condition =
                Discharge.Condition?.Trim() ?? "";

            Discharge.FinalDiagnosis =
                Discharge.FinalDiagnosis?.Trim();

            Discharge.DischargeSummary =
                Discharge.DischargeSummary?.Trim();

            Discharge.FollowUpInstructions =
                Discharge.FollowUpInstructions?.Trim();

            if (Discharge.AdmissionId <= 0)
            {
                ModelState.AddModelError(
                    "Discharge.AdmissionId",
                    "Invalid admission.");
            }

            // The model binder leaves DischargeDate at DateTime.MinValue when it gets no value;
            // this catches that case.
            if (Discharge.DischargeDate == default)
            {
                ModelState.AddModelError(
                    "Discharge.DischargeDate",
                    "Discharge date is required.");
            }

            // Only a time of day from 00:00:00 up to but not including 24:00:00 is accepted.
            if (Discharge.DischargeTime < TimeSpan.Zero ||
                Discharge.DischargeTime >= TimeSpan.FromDays(1))
            {
                ModelState.AddModelError(
                    "Discharge.DischargeTime",
                    "Please enter a valid discharge time.");
            }

            if (string.IsNullOrWhiteSpace(
                    Discharge.Condition))
            {
                ModelState.AddModelError(
                    "Discharge.Condition",
                    "Discharge condition is required.");
            }

            // These exact spellings are what gets stored in Discharges.Condition.
            var allowedConditions = new[]
            {
                "Recovered",
                "Stable",
                "Improved",
                "Referred",
                "Against Medical Advice",
                "Expired"
            };

            // A non-empty condition that is not in the list gets an error. A listed one is
            // rewritten to its canonical spelling, so "stable" is stored as "Stable".
            if (!string.IsNullOrWhiteSpace(
                    Discharge.Condition) &&
                !allowedConditions.Contains(
                    Discharge.Condition,
                    StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    "Discharge.Condition",
                    "Please select a valid discharge condition.");
            }
            else if (!string.IsNullOrWhiteSpace(
                         Discharge.Condition))
            {
                Discharge.Condition =
                    allowedConditions.First(
                        x => x.Equals(
                            Discharge.Condition,
                            StringComparison.OrdinalIgnoreCase));
            }

            // Compared against the server's local date, so a discharge dated today passes and one
            // dated tomorrow does not.
            if (Discharge.DischargeDate !=
                default)
            {
                if (Discharge.DischargeDate.Date >
                    DateTime.Today)
                {
                    ModelState.AddModelError(
                        "Discharge.DischargeDate",
                        "Discharge date cannot be in the future.");
                }
            }

            // The 500-character limit applies after trimming, so surrounding spaces do not count
            // toward it.
            if (!string.IsNullOrWhiteSpace(
                    Discharge.FinalDiagnosis) &&
                Discharge.FinalDiagnosis.Length > 500)
            {
                ModelState.AddModelError(
                    "Discharge.FinalDiagnosis",
                    "Final diagnosis cannot exceed 500 characters.");
            }

            if (!string.IsNullOrWhiteSpace(
                    Discharge.DischargeSummary) &&
                Discharge.DischargeSummary.Length > 500)
            {
                ModelState.AddModelError(
                    "Discharge.DischargeSummary",
                    "Discharge summary cannot exceed 500 characters.");
            }

            if (!string.IsNullOrWhiteSpace(
                    Discharge.FollowUpInstructions) &&
                Discharge.FollowUpInstructions.Length > 500)
            {
                ModelState.AddModelError(
                    "Discharge.FollowUpInstructions",
                    "Follow-up instructions cannot exceed 500 characters.");
            }

            // These checks run before any connection is opened, so form errors never touch the
            // database.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            var connectionString =
                _config.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found.");
            }

            await using var con =
                new SqlConnection(connectionString);

            await con.OpenAsync();

            // Everything from the admission re-check through the status update shares this
            // transaction. Each early return rolls it back explicitly, and an exception rolls it
            // back through the outer catch.
            await using var tran =
                await con.BeginTransactionAsync();

            try
            {
                // Reads the admission again inside the transaction instead of trusting the posted
                // PatientId, DoctorId or admission date. The patient and doctor written below come
                // from this row.
                const string admissionQuery = @"
SELECT
    PatientAdmissionId,
    PatientAdmissionNo,
    PatientId,
    DoctorId,
    AdmissionDate,
    AdmissionTime,
    Status
FROM PatientAdmissions
WHERE
    PatientAdmissionId = @AdmissionId
    AND CompanyId = @CompanyId;
";

                var admission =
                    await con.QueryFirstOrDefaultAsync<AdmissionValidationModel>(
                        admissionQuery,
                        new
                        {
                            Discharge.AdmissionId,
                            CompanyId = companyId.Value
                        },
                        tran);

                if (admission == null)
                {
                    ModelState.AddModelError(
                        "Discharge.AdmissionId",
                        "Selected admission was not found.");

                    await tran.RollbackAsync();
                    return Page();
                }

                // Handled separately from the eligibility list so the user sees a more specific
                // message for an already discharged admission.
                if (string.Equals(
                        admission.Status,
                        "Discharged",
                        StringComparison.OrdinalIgnoreCase))
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "This admission has already been discharged.");

                    await tran.RollbackAsync();
                    return Page();
                }

                // Any status not listed here, including null (compared as ""), blocks the
                // discharge. The comparison ignores case.
                var eligibleStatuses = new[]
                {
                    "Admitted",
                    "Under Treatment",
                    "Ready for Discharge",
                    "Active"
                };

                if (!eligibleStatuses.Contains(
                        admission.Status ?? "",
                        StringComparer.OrdinalIgnoreCase))
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "This admission is not currently eligible for discharge.");

                    await tran.RollbackAsync();
                    return Page();
                }

                // Compares dates only. When the dates are equal, the next check compares times, so
                // an admission at 14:00 cannot be discharged at 13:30 on the same day.
                if (Discharge.DischargeDate.Date <
                    admission.AdmissionDate.Date)
                {
                    ModelState.AddModelError(
                        "Discharge.DischargeDate",
                        "Discharge date cannot be before the admission date.");

                    await tran.RollbackAsync();
                    return Page();
                }

                if (Discharge.DischargeDate.Date ==
                        admission.AdmissionDate.Date &&
                    Discharge.DischargeTime <
                        admission.AdmissionTime)
                {
                    ModelState.AddModelError(
                        "Discharge.DischargeTime",
                        "Discharge time cannot be before the admission time.");

                    await tran.RollbackAsync();
                    return Page();
                }

                // Guards against a Discharges row already existing for this admission, even when
                // the admission's own status was never set to Discharged.
                const string existingDischargeQuery = @"
SELECT COUNT(1)
FROM Discharges
WHERE
    CompanyId = @CompanyId
    AND PatientAdmissionId = @AdmissionId;
";

                var existingDischargeCount =
                    await con.ExecuteScalarAsync<int>(
                        existingDischargeQuery,
                        new
                        {
                            CompanyId = companyId.Value,
                            AdmissionId =
                                Discharge.AdmissionId
                        },
                        tran);

                if (existingDischargeCount > 0)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "A discharge record already exists for this admission.");

                    await tran.RollbackAsync();
                    return Page();
                }

                // UPDLOCK with HOLDLOCK keeps update and range locks on this company's Discharges
                // rows until the transaction ends. Another transaction running this same read for
                // the company therefore waits, which keeps two discharges from computing the same
                // next number. A company with no discharges starts from 0.
                const string maxDischargeIdQuery = @"
SELECT ISNULL(MAX(DischargeId), 0)
FROM Discharges WITH (UPDLOCK, HOLDLOCK)
WHERE CompanyId = @CompanyId;
";

                var maxDischargeId =
                    await con.ExecuteScalarAsync<long>(
                        maxDischargeIdQuery,
                        new
                        {
                            CompanyId = companyId.Value
                        },
                        tran);

                // The number is "DIS" plus the next id padded to six digits: a maximum of 41 gives
                // 42 and "DIS000042". Ids above 999999 just print more digits, with nothing cut
                // off.
                var nextDischargeId =
                    maxDischargeId + 1;

                var dischargeNo =
                    "DIS" +
                    nextDischargeId.ToString("000000");

                // The number comes from MAX(DischargeId), not from existing DischargeNo values, so
                // this loop steps forward until the number is unused. If "DIS000042" is taken, the
                // next try is "DIS000043". Only the number is used after this; nextDischargeId is
                // not inserted, and the database assigns the real DischargeId.
                while (await con.ExecuteScalarAsync<int>(
                           @"
SELECT COUNT(1)
FROM Discharges
WHERE
    CompanyId = @CompanyId
    AND DischargeNo = @DischargeNo;
",
                           new
                           {
                               CompanyId =
                                   companyId.Value,

                               DischargeNo =
                                   dischargeNo
                           },
                           tran) > 0)
                {
                    nextDischargeId++;

                    dischargeNo =
                        "DIS" +
                        nextDischargeId.ToString("000000");
                }

                const string insertDischargeQuery = @"
INSERT INTO Discharges
(
    CompanyId,
    PatientAdmissionId,
    DischargeNo,
    DischargeDate,
    DischargeTime,
    Condition,
    FinalDiagnosis,
    DischargeSummary,
    FollowUpInstructions,
    CreatedBy,
    CreatedAt
)
OUTPUT INSERTED.DischargeId
VALUES
(
    @CompanyId,
    @AdmissionId,
    @DischargeNo,
    @DischargeDate,
    @DischargeTime,
    @Condition,
    @FinalDiagnosis,
    @DischargeSummary,
    @FollowUpInstructions,
    @CreatedBy,
    SYSUTCDATETIME()
);
";

                // OUTPUT INSERTED.DischargeId returns the generated key as the scalar, and the
                // medical record below links to it. The date is stored without its time part, and
                // the time is stored separately.
                var dischargeId =
                    await con.ExecuteScalarAsync<long>(
                        insertDischargeQuery,
                        new
                        {
                            CompanyId = companyId.Value,
                            AdmissionId =
                                Discharge.AdmissionId,
                            DischargeNo =
                                dischargeNo,
                            DischargeDate =
                                Discharge.DischargeDate.Date,
                            DischargeTime =
                                Discharge.DischargeTime,
                            Condition =
                                Discharge.Condition,
                            FinalDiagnosis =
                                Discharge.FinalDiagnosis,
                            DischargeSummary =
                                Discharge.DischargeSummary,
                            FollowUpInstructions =
                                Discharge.FollowUpInstructions,
                            CreatedBy =
                                userId.Value
                        },
                        tran);

                // Lines are joined with "\n". The summary and follow-up lines appear only when
                // they have text, while condition and number are always present.
                var recordDescription =
                    $"Discharge No: {dischargeNo}\n" +
                    $"Condition: {Discharge.Condition}";

                if (!string.IsNullOrWhiteSpace(
                        Discharge.DischargeSummary))
                {
                    recordDescription +=
                        "\nDischarge Summary: " +
                        Discharge.DischargeSummary;
                }

                if (!string.IsNullOrWhiteSpace(
                        Discharge.FollowUpInstructions))
                {
                    recordDescription +=
                        "\nFollow-up Instructions: " +
                        Discharge.FollowUpInstructions;
                }

                // A discharge record is not tied to a consultation or prescription, so those
                // columns and Treatment are written as NULL. Diagnosis and Advice take the final
                // diagnosis and follow-up instructions as they are, which may be null.
                const string insertMedicalRecordQuery = @"
INSERT INTO MedicalRecords
(
    CompanyId,
    PatientId,
    PatientAdmissionId,
    ConsultationId,
    PrescriptionId,
    DischargeId,
    DoctorId,
    RecordDate,
    RecordTime,
    RecordType,
    Title,
    Description,
    Diagnosis,
    Treatment,
    Advice,
    CreatedBy,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @PatientId,
    @PatientAdmissionId,
    NULL,
    NULL,
    @DischargeId,
    @DoctorId,
    @RecordDate,
    @RecordTime,
    @RecordType,
    @Title,
    @Description,
    @Diagnosis,
    NULL,
    @Advice,
    @CreatedBy,
    SYSUTCDATETIME()
);
";

                await con.ExecuteAsync(
                    insertMedicalRecordQuery,
                    new
                    {
                        CompanyId = companyId.Value,
                        PatientId = admission.PatientId,
                        PatientAdmissionId = Discharge.AdmissionId,
                        DischargeId = dischargeId,
                        DoctorId = admission.DoctorId,
                        RecordDate = Discharge.DischargeDate.Date,
                        RecordTime = Discharge.DischargeTime,
                        RecordType = "Discharge",
                        Title = "Hospital Discharge - " + dischargeNo,
                        Description = recordDescription,
                        Diagnosis = Discharge.FinalDiagnosis,
                        Advice = Discharge.FollowUpInstructions,
                        CreatedBy = userId.Value
                    },
                    tran);

                // The "Status <> 'Discharged'" condition means the update changes no rows if the
                // admission was already discharged. CreatedAt and UpdatedAt both use the
                // database's UTC clock, not the server's local time.
                const string updateAdmissionQuery = @"
UPDATE PatientAdmissions
SET
    Status = 'Discharged',

    ActualDischargeDate =
        @DischargeDate,

    UpdatedBy =
        @UserId,

    UpdatedAt =
        SYSUTCDATETIME()

WHERE
    PatientAdmissionId =
        @AdmissionId

    AND CompanyId =
        @CompanyId

    AND Status <> 'Discharged';
";

                var rows =
                    await con.ExecuteAsync(
                        updateAdmissionQuery,
                        new
                        {
                            DischargeDate =
                                Discharge.DischargeDate.Date,

                            UserId =
                                userId.Value,

                            AdmissionId =
                                Discharge.AdmissionId,

                            CompanyId =
                                companyId.Value
                        },
                        tran);

                // Anything other than exactly one updated row throws. The outer catch rolls back,
                // so neither the discharge nor the medical record stays without the status change.
                if (rows != 1)
                {
                    throw new InvalidOperationException(
                        "The admission could not be marked as discharged.");
                }

                // After this commit the discharge is final. Nothing below uses the transaction,
                // and no billing result can undo the discharge.
                await tran.CommitAsync();

                var invoiceGenerated = false;

                // Billing is best effort: a patient without a positive CustomerId, no usable
                // "Discharge" item, a non-positive invoice id, or any exception here all lead to
                // the warning message instead of an error page.
                try
                {
                    var customerId =
                        await con.ExecuteScalarAsync<long?>(@"
            SELECT CustomerId
            FROM Patients
            WHERE PatientId = @PatientId
              AND CompanyId = @CompanyId;
            ",
                            new
                            {
                                PatientId = admission.PatientId,
                                CompanyId = companyId.Value
                            });

                    if (customerId.HasValue &&
                        customerId.Value > 0)
                    {
                        // Chooses the lowest-ItemId active, non-deleted item named exactly
                        // "Discharge". A null IsActive counts as active, and a null IsDeleted
                        // counts as not deleted.
                        const string dischargeChargeQuery = @"
                SELECT TOP 1
                    ItemId,
                    DefaultPrice
                FROM Items
                WHERE CompanyId = @CompanyId
                  AND ItemName = 'Discharge'
                  AND ISNULL(IsDeleted, 0) = 0
                  AND ISNULL(IsActive, 1) = 1
                ORDER BY ItemId;

                ";

                        var dischargeItem =
                            await con.QueryFirstOrDefaultAsync<DischargeBillingItem>(
                                dischargeChargeQuery,
                                new
                                {
                                    CompanyId =
                                        companyId.Value
                                });

                        // A missing item, a zero id, or a price of zero or less skips billing
                        // entirely.
                        if (dischargeItem != null &&
                            dischargeItem.ItemId > 0 &&
                            dischargeItem.DefaultPrice > 0)
                        {
                            // Bills one unit at the item's default price against this patient and
                            // admission.
                            var invoiceId =
                                await _invoiceService
                                    .GenerateHealthcareInvoiceAsync(
                                        companyId.Value,
                                        admission.PatientId,
                                        Discharge.AdmissionId,
                                        dischargeItem.ItemId,
                                        1m,
                                        dischargeItem.DefaultPrice,
                                        userId.Value);

                            if (invoiceId > 0)
                            {
                                invoiceGenerated = true;
                            }
                        }
                    }
                }
                catch
                {
                    // Exceptions from the customer lookup, the item lookup or the invoice service
                    // are swallowed here and only turn the result into the warning message.
                    invoiceGenerated = false;
                }

                // The two messages differ only in the billing result; either way the discharge
                // exists and the user is sent back to Index.
                if (invoiceGenerated)
                {
                    TempData["Success"] =
                        $"Discharge {dischargeNo} created successfully and invoice updated.";
                }
                else
                {
                    TempData["Warning"] =
                        $"Discharge {dischargeNo} created successfully, but the discharge charge could not be added to the invoice.";
                }

                return RedirectToPage("Index");
            }
            catch
            {
                // Reached for exceptions before the commit and for any raised after it outside the
                // billing block. A failing rollback is ignored so that the rethrow below carries
                // the original exception.
                try
                {
                    await tran.RollbackAsync();
                }
                catch
                {
                }

                // Rethrows with the original stack trace; no error is added to ModelState for
                // these failures.
                throw;
            }
        }

        /// <summary>
        /// Holds the two columns of the "Discharge" item lookup, mapped by name.
        /// </summary>
        private class DischargeBillingItem
        {
            public long ItemId { get; set; }
            public decimal DefaultPrice { get; set; }
        }

        /// <summary>
        /// Holds the admission row as read inside the transaction. PatientId, DoctorId and the
        /// admission date and time drive the checks and inserts.
        /// </summary>
        private class AdmissionValidationModel
        {
            public long PatientAdmissionId { get; set; }
            public string? PatientAdmissionNo { get; set; }
            public long PatientId { get; set; }
            public long DoctorId { get; set; }
            public DateTime AdmissionDate { get; set; }
            public TimeSpan AdmissionTime { get; set; }
            public string? Status { get; set; }
        }

        /// <summary>
        /// Used in both directions: filled from the joined admission query on GET, and from the
        /// posted form on POST. Only the discharge fields and AdmissionId are trusted on POST.
        /// </summary>
        public class DischargeInputModel
        {
            public long AdmissionId { get; set; }

            public long PatientId { get; set; }

            public long DoctorId { get; set; }

            public long DepartmentId { get; set; }

            public long RoomId { get; set; }

            public long BedId { get; set; }

            public string AdmissionNo { get; set; } = "";

            public string PatientName { get; set; } = "";

            public string DoctorName { get; set; } = "";

            public string Department { get; set; } = "";

            public string Room { get; set; } = "";

            public string Bed { get; set; } = "";

            public DateTime AdmissionDate { get; set; }

            public TimeSpan AdmissionTime { get; set; }

            public string? Status { get; set; }

            /// <summary>
            /// DischargeDate and DischargeTime are non-nullable value types. OnPostAsync separately
            /// rejects a default date and an out-of-range time.
            /// </summary>
            [Required(
                ErrorMessage =
                    "Discharge date is required.")]
            public DateTime DischargeDate { get; set; }

            [Required(
                ErrorMessage =
                    "Discharge time is required.")]
            public TimeSpan DischargeTime { get; set; }

            /// <summary>
            /// Starts as "" and is null-coalesced to "" after trimming on POST, so the allowed-list
            /// check never sees null.
            /// </summary>
            [Required(
                ErrorMessage =
                    "Discharge condition is required.")]
            public string Condition { get; set; } = "";

            public string? FinalDiagnosis { get; set; }

            public string? DischargeSummary { get; set; }

            public string? FollowUpInstructions { get; set; }
        }
    }
}
