/*
 * Backs a Razor page that records a laboratory result for a patient and also writes a matching
 * medical-history entry. GET checks the company and the LABRESULT_CREATE permission, sets default
 * values and fills the dropdown lists. A separate JSON handler returns a patient's admissions for
 * the admission picker. POST trims and validates the bound LabResult, then re-checks patient,
 * test, doctor, admission and duplicates inside one transaction before inserting into LabResults
 * and MedicalRecords, and only after commit asks InvoiceService for an invoice. Every path that
 * re-renders the page calls LoadDropdownsAsync first, because the option lists are not posted back
 * and it reads LabResult for the current selections.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Healthcare.LabResults
{
    /// <summary>
    /// Holds no state between requests; every handler reads company and user ids from the session
    /// or claims and opens its own SQL connection.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Only used to read the "B2BDB" connection string, which each database method fetches
        /// again and rejects when blank.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Called only after the lab result transaction has committed, so its failures never undo
        /// saved rows.
        /// </summary>
        private readonly InvoiceService _invoiceService;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Bound from the form on POST; on GET it keeps the defaults that OnGetAsync assigns.
        /// </summary>
        [BindProperty]
        public LabResultInputModel LabResult { get; set; } = new LabResultInputModel();

        /// <summary>
        /// These four lists are rebuilt by LoadDropdownsAsync on every render, since only the
        /// selected values come back in a post.
        /// </summary>
        public List<SelectListItem> PatientOptions { get; set; } = [];
        public List<SelectListItem> AdmissionOptions { get; set; } = [];
        public List<SelectListItem> ItemOptions { get; set; } = [];
        public List<SelectListItem> DoctorOptions { get; set; } = [];

        public CreateModel(
            IConfiguration configuration,
            InvoiceService invoiceService,
            PermissionService permissionService)
        {
            _configuration = configuration;
            _invoiceService = invoiceService;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Checks login before permission, so a request with no company id is sent to Login rather
        /// than AccessDenied.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            long companyId = GetCompanyId();

            // GetCompanyId returns 0 when neither the session nor the CompanyId claim gives a
            // positive value.
            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            bool hasPermission = await _permissionService.HasPermission(
                HttpContext,
                "LABRESULT_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // The default date is today and the time is five minutes ahead, so an unchanged form
            // posted soon after loading passes POST's rule that today's time must be later than
            // now.
            LabResult.ResultDate = DateTime.Today;

            // Default time 5 minutes from now
            LabResult.ResultTime = DateTime.Now.AddMinutes(5).TimeOfDay;

            // Matches one of the allowedStatuses that POST accepts.
            LabResult.ResultStatus = "Pending";

            await LoadDropdownsAsync(
                companyId,
                LabResult.PatientId > 0
                    ? LabResult.PatientId
                    : null);

            return Page();
        }

        /// <summary>
        /// Razor Pages maps this to the GET handler named "Admissions"; it returns a JSON array of
        /// { id, text } for the admission picker, and an empty array for any rejected request
        /// instead of an error.
        /// </summary>
        public async Task<JsonResult> OnGetAdmissionsAsync(
            long patientId)
        {
            long companyId = GetCompanyId();

            // Zero or negative ids skip the database entirely.
            if (companyId <= 0 || patientId <= 0)
            {
                return new JsonResult(new List<object>());
            }

            string? connectionString =
                _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found.");
            }

            await using SqlConnection con =
                new SqlConnection(connectionString);

            await con.OpenAsync();

            const string checkSql = @"
SELECT COUNT(1)
FROM Patients
WHERE PatientId = @PatientId
  AND CompanyId = @CompanyId;
";

            // Confirms that the patient belongs to the caller's company, so an id from another
            // company gets an empty list. Unlike POST, this does not require the patient to be
            // active.
            int patientCount = await con.ExecuteScalarAsync<int>(
                checkSql,
                new
                {
                    PatientId = patientId,
                    CompanyId = companyId
                });

            if (patientCount == 0)
            {
                return new JsonResult(new List<object>());
            }

            // Builds the full name and skips empty middle or last names, so FirstName "Ana",
            // MiddleName NULL and LastName "Lee" give "Ana Lee". The trims remove the leading
            // space when FirstName is empty. The newest admission comes first.
            const string sql = @"
SELECT
    pa.PatientAdmissionId,
    pa.PatientAdmissionNo,
    p.PatientCode,

    LTRIM(RTRIM(
        ISNULL(p.FirstName, '') +
        CASE
            WHEN ISNULL(p.MiddleName, '') <> ''
                THEN ' ' + p.MiddleName
            ELSE ''
        END +
        CASE
            WHEN ISNULL(p.LastName, '') <> ''
                THEN ' ' + p.LastName
            ELSE ''
        END
    )) AS PatientName

FROM PatientAdmissions pa

INNER JOIN Patients p
    ON p.PatientId = pa.PatientId
    AND p.CompanyId = pa.CompanyId

WHERE
    pa.CompanyId = @CompanyId
    AND pa.PatientId = @PatientId

ORDER BY
    pa.AdmissionDate DESC,
    pa.PatientAdmissionId DESC;
";

            var rows = await con.QueryAsync(
                sql,
                new
                {
                    CompanyId = companyId,
                    PatientId = patientId
                });

            // The label format matches the one LoadDropdownsAsync builds, e.g. admission "A12",
            // code "P7", name "Ana Lee" give "A12 - P7 - Ana Lee", so options loaded either way
            // look the same.
            var admissions =
                rows
                .Select(x => new
                {
                    id = x.PatientAdmissionId,
                    text =
                        $"{x.PatientAdmissionNo} - " +
                        $"{x.PatientCode} - " +
                        $"{x.PatientName}"
                })
                .ToList();

            return new JsonResult(admissions);
        }

        /// <summary>
        /// Runs authentication and permission checks, then form-level validation, then database
        /// checks and inserts in one transaction, then invoicing outside it, and ends with a
        /// redirect to Index.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            long companyId = GetCompanyId();
            long userId = GetUserId();

            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            // A positive user id is required because it is stored as CreatedBy on both inserted
            // rows.
            if (userId <= 0)
            {
                return RedirectToPage("/Login");
            }

            bool hasPermission = await _permissionService.HasPermission(
                HttpContext,
                "LABRESULT_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Trimming comes before validation, so a whitespace-only value counts as missing and
            // the length limits apply to the trimmed text.
            LabResult.ResultValue = LabResult.ResultValue?.Trim();
            LabResult.Unit = LabResult.Unit?.Trim();
            LabResult.ResultStatus = LabResult.ResultStatus?.Trim();

            // These only reject unselected ids; whether the ids exist and are active is checked
            // later against the database.
            if (LabResult.PatientId <= 0)
            {
                ModelState.AddModelError(
                    "LabResult.PatientId",
                    "Please select a patient.");
            }

            if (LabResult.ItemId <= 0)
            {
                ModelState.AddModelError(
                    "LabResult.ItemId",
                    "Please select a laboratory test.");
            }

            if (LabResult.DoctorId <= 0)
            {
                ModelState.AddModelError(
                    "LabResult.DoctorId",
                    "Please select a doctor.");
            }

            // The result value is required and limited to 500 characters after trimming.
            if (string.IsNullOrWhiteSpace(LabResult.ResultValue))
            {
                ModelState.AddModelError(
                    "LabResult.ResultValue",
                    "Please enter the laboratory result.");
            }
            else if (LabResult.ResultValue.Length > 500)
            {
                ModelState.AddModelError(
                    "LabResult.ResultValue",
                    "Laboratory result cannot exceed 500 characters.");
            }

            // Unit is optional; only its length is checked here.
            if (!string.IsNullOrWhiteSpace(LabResult.Unit)
                && LabResult.Unit.Length > 100)
            {
                ModelState.AddModelError(
                    "LabResult.Unit",
                    "Unit cannot exceed 100 characters.");
            }

            // These are the only status values that can be stored.
            string[] allowedStatuses =
            {
                "Pending",
                "Collected",
                "Processing",
                "Completed",
                "Cancelled"
            };

            // A blank or null status after trimming becomes "Pending" instead of failing
            // validation.
            if (string.IsNullOrWhiteSpace(LabResult.ResultStatus))
            {
                LabResult.ResultStatus = "Pending";
            }

            // Matching ignores case, and the else branch swaps in the canonical spelling, so
            // "completed" is stored as "Completed".
            if (!allowedStatuses.Contains(
                    LabResult.ResultStatus,
                    StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    "LabResult.ResultStatus",
                    "Invalid laboratory result status.");
            }
            else
            {
                // Normalize to exact database value
                LabResult.ResultStatus = allowedStatuses.First(x =>
                    x.Equals(
                        LabResult.ResultStatus,
                        StringComparison.OrdinalIgnoreCase));
            }

            // Validate result date
            if (LabResult.ResultDate == default)
            {
                // A default DateTime means no usable date was bound.
                ModelState.AddModelError(
                    "LabResult.ResultDate",
                    "Please select a result date.");
            }
            else if (LabResult.ResultDate.Date < DateTime.Today)
            {
                // Past dates are rejected, and there is no upper limit on future dates.
                ModelState.AddModelError(
                    "LabResult.ResultDate",
                    "Result date cannot be in the past.");
            }

            // Validate result time
            if (LabResult.ResultTime < TimeSpan.Zero
                || LabResult.ResultTime >= TimeSpan.FromDays(1))
            {
                // The bound TimeSpan must be a time of day, from 00:00 up to but not including
                // 24:00.
                ModelState.AddModelError(
                    "LabResult.ResultTime",
                    "Please enter a valid result time.");
            }
            else if (LabResult.ResultDate.Date == DateTime.Today)
            {
                // Only results dated today need a time later than the server's local clock; for
                // example, at 14:30 the value 14:30 is rejected and 14:31 is accepted. Later dates
                // accept any time.
                TimeSpan now = DateTime.Now.TimeOfDay;

                if (LabResult.ResultTime <= now)
                {
                    ModelState.AddModelError(
                        "LabResult.ResultTime",
                        "Result time must be in the future.");
                }
            }

            // Errors from every check above are gathered before returning, so the user sees them
            // all at once.
            if (!ModelState.IsValid)
            {
                await LoadDropdownsAsync(
                    companyId,
                    LabResult.PatientId > 0
                        ? LabResult.PatientId
                        : null);

                return Page();
            }

            string? connectionString =
                _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found.");
            }

            await using SqlConnection con =
                new SqlConnection(connectionString);

            await con.OpenAsync();

            // All checks and both inserts share this transaction, so a failure in the
            // MedicalRecords insert also discards the LabResults row. SqlClient requires every
            // command on this connection to be given the transaction, which is why each call
            // passes it.
            await using var transaction =
                await con.BeginTransactionAsync();

            try
            {
                // Unlike the Admissions handler, this check also requires IsActive = 1.
                const string patientSql = @"
SELECT COUNT(1)
FROM Patients
WHERE
    PatientId = @PatientId
    AND CompanyId = @CompanyId
    AND IsActive = 1;
";

                int patientCount =
                    await con.ExecuteScalarAsync<int>(
                        patientSql,
                        new
                        {
                            PatientId = LabResult.PatientId,
                            CompanyId = companyId
                        },
                        transaction);

                // Each failed database check follows the same steps: add the error, roll back,
                // reload the dropdowns on their own connection and re-render.
                if (patientCount == 0)
                {
                    ModelState.AddModelError(
                        "LabResult.PatientId",
                        "Selected patient was not found or is inactive.");

                    await transaction.RollbackAsync();

                    await LoadDropdownsAsync(
                        companyId,
                        LabResult.PatientId > 0
                            ? LabResult.PatientId
                            : null);

                    return Page();
                }

                // Uses the same lab-test filter as the item dropdown: active, not deleted, and
                // either ItemType LABTEST in any case or a category whose name contains
                // "Laboratory". The returned name and unit are used later.
                const string itemSql = @"
SELECT
    ItemId,
    ItemName,
    UnitOfMeasure
FROM Items
WHERE
    ItemId = @ItemId
    AND CompanyId = @CompanyId
    AND IsActive = 1
    AND IsDeleted = 0
    AND
    (
        UPPER(ISNULL(ItemType, '')) = 'LABTEST'

        OR

        CategoryId IN
        (
            SELECT CategoryId
            FROM Categories
            WHERE
                CompanyId = @CompanyId
                AND IsActive = 1
                AND CategoryName LIKE '%Laboratory%'
        )
    );
";

                var item =
                    await con.QueryFirstOrDefaultAsync<ItemValidationModel>(
                        itemSql,
                        new
                        {
                            ItemId = LabResult.ItemId,
                            CompanyId = companyId
                        },
                        transaction);

                if (item == null)
                {
                    ModelState.AddModelError(
                        "LabResult.ItemId",
                        "Selected laboratory test was not found, inactive, or is not a laboratory test.");

                    await transaction.RollbackAsync();

                    await LoadDropdownsAsync(
                        companyId,
                        LabResult.PatientId > 0
                            ? LabResult.PatientId
                            : null);

                    return Page();
                }

                // The doctor must belong to the company and be active.
                const string doctorSql = @"
SELECT COUNT(1)
FROM Doctors
WHERE
    DoctorId = @DoctorId
    AND CompanyId = @CompanyId
    AND IsActive = 1;
";

                int doctorCount =
                    await con.ExecuteScalarAsync<int>(
                        doctorSql,
                        new
                        {
                            DoctorId = LabResult.DoctorId,
                            CompanyId = companyId
                        },
                        transaction);

                if (doctorCount == 0)
                {
                    ModelState.AddModelError(
                        "LabResult.DoctorId",
                        "Selected doctor was not found or is inactive.");

                    await transaction.RollbackAsync();

                    await LoadDropdownsAsync(
                        companyId,
                        LabResult.PatientId > 0
                            ? LabResult.PatientId
                            : null);

                    return Page();
                }

                // The admission is optional; a null or non-positive value skips this check.
                if (LabResult.PatientAdmissionId.HasValue
                    && LabResult.PatientAdmissionId.Value > 0)
                {
                    // Rejects an admission that exists but belongs to another patient or company.
                    const string admissionSql = @"
SELECT COUNT(1)
FROM PatientAdmissions
WHERE
    PatientAdmissionId = @PatientAdmissionId
    AND PatientId = @PatientId
    AND CompanyId = @CompanyId;
";

                    int admissionCount =
                        await con.ExecuteScalarAsync<int>(
                            admissionSql,
                            new
                            {
                                PatientAdmissionId =
                                    LabResult.PatientAdmissionId.Value,
                                PatientId = LabResult.PatientId,
                                CompanyId = companyId
                            },
                            transaction);

                    if (admissionCount == 0)
                    {
                        ModelState.AddModelError(
                            "LabResult.PatientAdmissionId",
                            "Selected admission does not belong to the selected patient.");

                        await transaction.RollbackAsync();

                        await LoadDropdownsAsync(
                            companyId,
                            LabResult.PatientId > 0
                                ? LabResult.PatientId
                                : null);

                        return Page();
                    }
                }

                // The test's catalog unit wins, and the typed unit is used only when the item has
                // none. For example, item "mg/dL" and typed "mmol/L" store "mg/dL".
                string? unit = item.UnitOfMeasure?.Trim();

                if (string.IsNullOrWhiteSpace(unit))
                {
                    unit = LabResult.Unit?.Trim();
                }

                // Blocks a second active result with the same patient, test, doctor, date and
                // time. Cancelled rows are ignored, so a cancelled result can be re-entered, and a
                // NULL status counts as not cancelled.
                const string duplicateSql = @"
SELECT COUNT(1)
FROM LabResults
WHERE
    CompanyId = @CompanyId
    AND PatientId = @PatientId
    AND ItemId = @ItemId
    AND DoctorId = @DoctorId
    AND ResultDate = @ResultDate
    AND ResultTime = @ResultTime
    AND ISNULL(ResultStatus, '') <> 'Cancelled';
";

                int duplicateCount =
                    await con.ExecuteScalarAsync<int>(
                        duplicateSql,
                        new
                        {
                            CompanyId = companyId,
                            PatientId = LabResult.PatientId,
                            ItemId = LabResult.ItemId,
                            DoctorId = LabResult.DoctorId,
                            ResultDate = LabResult.ResultDate.Date,
                            LabResult.ResultTime
                        },
                        transaction);

                if (duplicateCount > 0)
                {
                    // The empty key attaches the error to the whole model, so it shows in the
                    // summary and not beside a field.
                    ModelState.AddModelError(
                        string.Empty,
                        "A laboratory result already exists for this patient, test, doctor, date and time.");

                    await transaction.RollbackAsync();

                    await LoadDropdownsAsync(
                        companyId,
                        LabResult.PatientId > 0
                            ? LabResult.PatientId
                            : null);

                    return Page();
                }

                // CreatedAt comes from the database's UTC clock. SCOPE_IDENTITY returns the
                // identity generated by this insert's scope, cast to BIGINT for
                // ExecuteScalarAsync<long>.
                const string insertSql = @"
INSERT INTO LabResults
(
    CompanyId,
    PatientId,
    PatientAdmissionId,
    ItemId,
    DoctorId,
    ResultDate,
    ResultTime,
    ResultValue,
    Unit,
    ResultStatus,
    CreatedBy,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @PatientId,
    @PatientAdmissionId,
    @ItemId,
    @DoctorId,
    @ResultDate,
    @ResultTime,
    @ResultValue,
    @Unit,
    @ResultStatus,
    @CreatedBy,
    SYSUTCDATETIME()
);

SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
";

                long labResultId =
                    await con.ExecuteScalarAsync<long>(
                        insertSql,
                        new
                        {
                            CompanyId = companyId,
                            LabResult.PatientId,
                            LabResult.PatientAdmissionId,
                            LabResult.ItemId,
                            LabResult.DoctorId,
                            ResultDate = LabResult.ResultDate.Date,
                            LabResult.ResultTime,
                            LabResult.ResultValue,
                            Unit = unit,
                            LabResult.ResultStatus,
                            CreatedBy = userId
                        },
                        transaction);

                // Build medical history snippet before transaction commits
                string? labTestName = item.ItemName?.Trim();

                // A blank catalog name falls back to a generic title so the medical record's Title
                // is never empty.
                if (string.IsNullOrWhiteSpace(labTestName))
                {
                    labTestName = "Laboratory Test";
                }

                string resultValueText = LabResult.ResultValue?.Trim() ?? "";
                string unitText = unit?.Trim() ?? "";

                string recordDescription;

                // For example, test "Glucose", value "5.4" and unit "mmol/L" give "Laboratory
                // Test: Glucose" and "Result: 5.4 mmol/L" on two lines; with no unit, the result
                // line ends after the value with no trailing space.
                if (string.IsNullOrWhiteSpace(unitText))
                {
                    recordDescription =
                        $"Laboratory Test: {labTestName}\n" +
                        $"Result: {resultValueText}";
                }
                else
                {
                    recordDescription =
                        $"Laboratory Test: {labTestName}\n" +
                        $"Result: {resultValueText} {unitText}";
                }

                // Auto-save to MedicalRecords so it appears in medical history
                const string medicalRecordSql = @"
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
    NULL,
    @DoctorId,
    @RecordDate,
    @RecordTime,
    @RecordType,
    @Title,
    @Description,
    NULL,
    NULL,
    NULL,
    @CreatedBy,
    SYSUTCDATETIME()
);
";

                // Record date and time copy the result's date and time. The consultation,
                // prescription, discharge and clinical text columns are left NULL, and RecordType
                // "Lab Result" marks the row's origin.
                await con.ExecuteAsync(
                    medicalRecordSql,
                    new
                    {
                        CompanyId = companyId,
                        LabResult.PatientId,
                        LabResult.PatientAdmissionId,
                        LabResult.DoctorId,
                        RecordDate = LabResult.ResultDate.Date,
                        RecordTime = LabResult.ResultTime,

                        RecordType = "Lab Result",
                        Title = labTestName,
                        Description = recordDescription,

                        CreatedBy = userId
                    },
                    transaction);

                // Committing before the invoice call keeps invoicing out of this transaction. If
                // the commit itself throws, the outer catch handles it.
                await transaction.CommitAsync();

                // Generate healthcare invoice after lab result saved
                // Lab results are saved even if invoice generation fails
                bool invoiceGenerated = false;
                string? billingWarning = null;

                try
                {
                    // One unit of the tested item is billed. The price is left to InvoiceService
                    // through a null unitPrice.
                    await _invoiceService.GenerateHealthcareInvoiceAsync(
                        companyId: companyId,
                        patientId: LabResult.PatientId,
                        patientAdmissionId: LabResult.PatientAdmissionId,
                        itemId: LabResult.ItemId,
                        quantity: 1,
                        unitPrice: null,
                        userId: userId);

                    invoiceGenerated = true;
                }
                catch (Exception invoiceEx)
                {
                    billingWarning =
                        "Lab result and medical record were saved successfully, " +
                        "but the healthcare invoice could not be generated. " +
                        "Billing error: " + invoiceEx.Message;
                }

                // A billing warning takes precedence. TempData carries the message across the
                // redirect to Index.
                if (!string.IsNullOrWhiteSpace(billingWarning))
                {
                    TempData["WarningMessage"] = billingWarning;
                }
                else if (invoiceGenerated)
                {
                    TempData["SuccessMessage"] =
                        "Lab result and medical record saved successfully and healthcare invoice generated.";
                }
                else
                {
                    TempData["SuccessMessage"] =
                        "Lab result and medical record saved successfully.";
                }

                // Redirecting after a successful post means refreshing the Index page does not
                // resubmit the form.
                return RedirectToPage("./Index");
            }
            catch
            {
                // Any exception escaping the try block triggers a rollback attempt, including
                // database errors and commit failures. Invoice errors never get here because they
                // are caught earlier. If the failure happens after commit, the rollback throws and
                // is ignored as well, and throw; rethrows the original exception with its stack
                // intact.
                try
                {
                    await transaction.RollbackAsync();
                }
                catch
                {
                    // Ignore rollback errors.
                }

                throw;
            }
        }

        /// <summary>
        /// Opens its own connection, separate from any POST transaction, and rebuilds all four
        /// option lists. The patient selection comes from the parameter, while the admission, item
        /// and doctor selections are read from LabResult, so it must run after binding or after
        /// defaults are set.
        /// </summary>
        private async Task LoadDropdownsAsync(
            long companyId,
            long? selectedPatientId = null)
        {
            string? connectionString =
                _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found.");
            }

            await using SqlConnection con =
                new SqlConnection(connectionString);

            await con.OpenAsync();

            // Lists only active patients, newest id first, using the same name-building expression
            // as the admission queries.
            const string patientSql = @"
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

WHERE
    CompanyId = @CompanyId
    AND IsActive = 1

ORDER BY
    PatientId desc;
";

            var patients =
                await con.QueryAsync<PatientOption>(
                    patientSql,
                    new { CompanyId = companyId });

            // The placeholder has an empty value, so submitting it leaves PatientId at 0 and fails
            // the selection check.
            PatientOptions =
                new List<SelectListItem>
                {
                    new SelectListItem
                    {
                        Value = "",
                        Text = "Select a patient"
                    }
                };

            PatientOptions.AddRange(
                patients.Select(x =>
                    new SelectListItem
                    {
                        Value = x.PatientId.ToString(),

                        Text =
                            x.PatientCode + " - " +
                            x.PatientName,

                        Selected =
                            selectedPatientId.HasValue &&
                            x.PatientId == selectedPatientId.Value
                    }));

            // Load admissions only when a patient is selected
            AdmissionOptions =
                new List<SelectListItem>
                {
                    new SelectListItem
                    {
                        // This blank first entry lets the admission stay unselected, which binds
                        // PatientAdmissionId to null.
                        Value = "",
                    }
                };

            // Without a selected patient, the admission list holds only the blank entry. The
            // Admissions handler returns the same rows as JSON.
            if (selectedPatientId.HasValue && selectedPatientId.Value > 0)
            {
                const string admissionSql = @"
SELECT
    pa.PatientAdmissionId,
    pa.PatientAdmissionNo,
    p.PatientCode,

    LTRIM(RTRIM(
        ISNULL(p.FirstName, '') +
        CASE
            WHEN ISNULL(p.MiddleName, '') <> ''
                THEN ' ' + p.MiddleName
            ELSE ''
        END +
        CASE
            WHEN ISNULL(p.LastName, '') <> ''
                THEN ' ' + p.LastName
            ELSE ''
        END
    )) AS PatientName

FROM PatientAdmissions pa

INNER JOIN Patients p
    ON p.PatientId = pa.PatientId
    AND p.CompanyId = pa.CompanyId

WHERE
    pa.CompanyId = @CompanyId
    AND pa.PatientId = @PatientId

ORDER BY
    pa.AdmissionDate DESC,
    pa.PatientAdmissionId DESC;
";

                var admissions =
                    await con.QueryAsync<AdmissionOption>(
                        admissionSql,
                        new
                        {
                            CompanyId = companyId,
                            PatientId = selectedPatientId.Value
                        });

                AdmissionOptions.AddRange(
                    admissions.Select(x =>
                        new SelectListItem
                        {
                            Value = x.PatientAdmissionId.ToString(),

                            Text =
                                $"{x.PatientAdmissionNo} - " +
                                $"{x.PatientCode} - " +
                                $"{x.PatientName}",

                            Selected =
                                LabResult.PatientAdmissionId.HasValue &&
                                x.PatientAdmissionId == LabResult.PatientAdmissionId.Value
                        }));
            }
            // Mirrors the POST item validation filter, so every listed test passes that check.
            // Sorted by name.
            const string itemSql = @"
SELECT
    ItemId,
    SKU,
    ItemName,
    UnitOfMeasure

FROM Items

WHERE
    CompanyId = @CompanyId
    AND IsActive = 1
    AND IsDeleted = 0

    AND
    (
        UPPER(ISNULL(ItemType, '')) = 'LABTEST'

        OR

        CategoryId IN
        (
            SELECT CategoryId
            FROM Categories
            WHERE
                CompanyId = @CompanyId
                AND IsActive = 1
                AND CategoryName LIKE '%Laboratory%'
        )
    )

ORDER BY
    ItemName;
";

            var items =
                await con.QueryAsync<ItemOption>(
                    itemSql,
                    new { CompanyId = companyId });

            // Unlike patients, no placeholder entry is added to items or doctors.
            ItemOptions = new List<SelectListItem>();

            // The SKU is prefixed only when present, e.g. SKU "LT01", name "Glucose", unit "mg/dL"
            // give "LT01 - Glucose (mg/dL)", and without a SKU just "Glucose (mg/dL)".
            ItemOptions.AddRange(
                items.Select(x =>
                    new SelectListItem
                    {
                        Value = x.ItemId.ToString(),

                        Text =
                            string.IsNullOrWhiteSpace(x.SKU)
                                ? BuildItemText(
                                    x.ItemName,
                                    x.UnitOfMeasure)
                                : $"{x.SKU} - {BuildItemText(x.ItemName, x.UnitOfMeasure)}",

                        Selected =
                            LabResult.ItemId > 0 &&
                            x.ItemId == LabResult.ItemId
                    }));

            // Only active doctors of the company, sorted by name.
            const string doctorSql = @"
SELECT
    DoctorId,
    DoctorCode,
    DoctorName,
    Specialization

FROM Doctors

WHERE
    CompanyId = @CompanyId
    AND IsActive = 1

ORDER BY
    DoctorName;
";

            var doctors =
                await con.QueryAsync<DoctorOption>(
                    doctorSql,
                    new { CompanyId = companyId });

            DoctorOptions = new List<SelectListItem>();

            // The specialization is appended when present, e.g. "Ana Lee - Cardiology". A null
            // name with a specialization yields " - Cardiology", because concatenation treats null
            // as empty.
            DoctorOptions.AddRange(
                doctors.Select(x =>
                    new SelectListItem
                    {
                        Value = x.DoctorId.ToString(),

                        Text =
                            string.IsNullOrWhiteSpace(
                                x.Specialization)
                                ? x.DoctorName ?? ""
                                : x.DoctorName + " - " + x.Specialization,

                        Selected =
                            LabResult.DoctorId > 0 &&
                            x.DoctorId == LabResult.DoctorId
                    }));
        }

        /// <summary>
        /// Trims both parts and adds the unit in parentheses only when non-blank, so ("Glucose", "
        /// mg/dL ") gives "Glucose (mg/dL)" and ("Glucose", null) gives "Glucose".
        /// </summary>
        private static string BuildItemText(
            string? itemName,
            string? unit)
        {
            string name = itemName?.Trim() ?? "";
            string uom = unit?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(uom))
            {
                return name;
            }

            return name + " (" + uom + ")";
        }

        /// <summary>
        /// Prefers a positive session value, stored as an int, and otherwise parses the "CompanyId"
        /// claim as a long. It returns 0 when neither is positive, which callers treat as not
        /// logged in.
        /// </summary>
        private long GetCompanyId()
        {
            int? sessionCompanyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (sessionCompanyId.HasValue
                && sessionCompanyId.Value > 0)
            {
                return sessionCompanyId.Value;
            }

            string? claimCompanyId =
                User.FindFirst("CompanyId")?.Value;

            if (long.TryParse(claimCompanyId, out long companyId)
                && companyId > 0)
            {
                return companyId;
            }

            return 0;
        }

        /// <summary>
        /// Tries the session, then the NameIdentifier claim, then a "UserId" claim, and the first
        /// positive value wins. It returns 0 otherwise.
        /// </summary>
        private long GetUserId()
        {
            int? sessionUserId =
                HttpContext.Session.GetInt32("UserId");

            if (sessionUserId.HasValue && sessionUserId.Value > 0)
            {
                return sessionUserId.Value;
            }

            string? claimUserId = User.FindFirst(
                System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;

            if (long.TryParse(claimUserId, out long userId)
                && userId > 0)
            {
                return userId;
            }

            string? altClaimUserId = User.FindFirst("UserId")?.Value;

            if (long.TryParse(altClaimUserId, out long altUserId)
                && altUserId > 0)
            {
                return altUserId;
            }

            return 0;
        }

        /// <summary>
        /// Form model bound on POST. The id properties use 0 and the admission uses null to mean
        /// not selected.
        /// </summary>
        public class LabResultInputModel
        {
            public long PatientId { get; set; }

            /// <summary>
            /// Nullable so the blank admission option binds to null.
            /// </summary>
            public long? PatientAdmissionId { get; set; }

            public long ItemId { get; set; }

            public long DoctorId { get; set; }

            /// <summary>
            /// Only the date part is used in the duplicate check and both inserts.
            /// </summary>
            public DateTime ResultDate { get; set; }

            /// <summary>
            /// Time of day, validated on POST to be from 0 up to but not including 24 hours.
            /// </summary>
            public TimeSpan ResultTime { get; set; }

            public string? ResultValue { get; set; }

            public string? Unit { get; set; }

            /// <summary>
            /// Initialized so a new model starts as "Pending" even before OnGetAsync sets it.
            /// </summary>
            public string ResultStatus { get; set; } = "Pending";
        }

        /// <summary>
        /// Dapper fills these option classes by matching column names to property names, so
        /// renaming a SQL alias or a property breaks the mapping.
        /// </summary>
        private class PatientOption
        {
            public long PatientId { get; set; }
            public string? PatientCode { get; set; }
            public string? PatientName { get; set; }
        }

        private class AdmissionOption
        {
            public long PatientAdmissionId { get; set; }
            public string? PatientAdmissionNo { get; set; }
            public string? PatientCode { get; set; }
            public string? PatientName { get; set; }
        }

        private class ItemOption
        {
            public long ItemId { get; set; }
            public string? SKU { get; set; }
            public string? ItemName { get; set; }
            public string? UnitOfMeasure { get; set; }
        }

        private class DoctorOption
        {
            public long DoctorId { get; set; }
            public string? DoctorCode { get; set; }
            public string? DoctorName { get; set; }
            public string? Specialization { get; set; }
        }

        /// <summary>
        /// Holds the row from the POST item check; the name becomes the medical record title, and
        /// the unit overrides the one the user typed.
        /// </summary>
        private class ItemValidationModel
        {
            public long ItemId { get; set; }
            public string? ItemName { get; set; }
            public string? UnitOfMeasure { get; set; }
        }
    }
}
