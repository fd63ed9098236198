/*
 * Loads one prescription and its medicine lines for editing, then saves the changes in a single
 * SQL transaction. Both handlers require a CompanyId in session and the PRESCRIPTION_EDIT
 * permission, and every query is limited to that company. The GET path reads the header and lines,
 * then fills the four dropdown lists. The POST path trims and validates the bound input, then
 * rechecks patient, doctor, admission, medicines and duplicates inside the transaction. It prices
 * the stored lines and the new lines, rewrites the header and lines, commits, and passes both
 * totals to the invoice service. On a validation failure the dropdowns are reloaded on a separate
 * connection and the form is shown again.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;
using System.Data;
using TalriVan.Services;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
namespace TalriVan.Pages.Healthcare.Prescription
{
    /// <summary>
    /// Holds the bound input and four dropdown lists. The lists are not bound, so each handler must
    /// refill them before returning Page().
    /// </summary>
    public class EditModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string. Each handler opens its own connection from it
        /// instead of sharing one.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Asked for the "PRESCRIPTION_EDIT" permission at the start of both handlers.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Receives the old and new prescription totals after the transaction commits.
        /// </summary>
        private readonly InvoiceService _invoiceService;

        public EditModel(
            IConfiguration config,
            PermissionService permissionService,
            InvoiceService invoiceService)
        {
            _config = config;
            _permissionService = permissionService;
            _invoiceService = invoiceService;
        }

        /// <summary>
        /// Only this property is bound on POST, including its nested Details list; the list
        /// properties below arrive empty on a post.
        /// </summary>
        [BindProperty]
        public PrescriptionInputModel Prescription { get; set; } = new();

        public List<SelectListItem> Patients { get; set; } = new();

        public List<SelectListItem> Admissions { get; set; } = new();

        public List<SelectListItem> Doctors { get; set; } = new();

        public List<SelectListItem> Items { get; set; } = new();

        /// <summary>
        /// A prescription belonging to another company, or one that does not exist, yields no row
        /// and sends the user back to Index.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id)
        {
            // A missing session value sends the user to login before any permission check runs.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            var hasPermission = await _permissionService.HasPermission(
                HttpContext,
                "PRESCRIPTION_EDIT");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            await using var con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            // The CompanyId condition makes an id that belongs to another company return no row,
            // which leads to the redirect below.
            Prescription = await con.QueryFirstOrDefaultAsync<PrescriptionInputModel>(
                @"
SELECT
    PrescriptionId,
    CompanyId,
    PrescriptionNo,
    PatientId,
    PatientAdmissionId,
    DoctorId,
    PrescriptionDate,
    PrescriptionTime,
    Diagnosis,
     Status
FROM Prescriptions
WHERE
    PrescriptionId = @Id
    AND CompanyId = @CompanyId;
",
                new
                {
                    Id = id,
                    CompanyId = companyId.Value
                });

            if (Prescription == null)
            {
                return RedirectToPage("Index");
            }

            // Lines are returned in ascending PrescriptionDetailId order, so the form lists them
            // in that order.
            var details = await con.QueryAsync<PrescriptionDetailInputModel>(
                @"
SELECT
    PrescriptionDetailId,
    PrescriptionId,
    ItemId,
    Dose,
    Frequency,
    Duration,
    Quantity
FROM PrescriptionDetails
WHERE
    PrescriptionId = @PrescriptionId
ORDER BY PrescriptionDetailId;
",
                new
                {
                    PrescriptionId = Prescription.PrescriptionId
                });

            Prescription.Details = details.ToList();

            await LoadPatientsAsync(con, companyId.Value);
            // Admissions depend on the stored patient, so this call must run after the header is
            // loaded.
            await LoadAdmissionsAsync(con, companyId.Value, Prescription.PatientId);
            await LoadDoctorsAsync(con, companyId.Value);
            await LoadItemsAsync(con, companyId.Value);

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // Only companyId is required. userId is passed unchanged to UpdatedBy, CreatedBy and
            // the invoice call.
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");
            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            var hasPermission = await _permissionService.HasPermission(
                HttpContext,
                "PRESCRIPTION_EDIT");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Trimming before the length checks means surrounding whitespace does not count toward
            // the 500-character limits.
            Prescription.Diagnosis = Prescription.Diagnosis?.Trim();

            Prescription.Notes = Prescription.Notes?.Trim();

            // The null-coalescing guard lets the loop run even when Details is null.
            foreach (var detail in Prescription.Details ?? new List<PrescriptionDetailInputModel>())
            {
                detail.Dose = detail.Dose?.Trim();
                detail.Frequency = detail.Frequency?.Trim();
                detail.Duration = detail.Duration?.Trim();
            }

            // Rows with ItemId 0 or less, such as an unselected blank row, are dropped. A form
            // with only blank rows therefore reaches the count check below with zero details.
            Prescription.Details =
                Prescription.Details?
                    .Where(x => x.ItemId > 0)
                    .ToList()
                ?? new List<PrescriptionDetailInputModel>();

            // Explicit comparisons against 0 catch ids that were not selected, since those leave
            // the long properties at 0.
            if (Prescription.PrescriptionId <= 0)
            {
                ModelState.AddModelError(
                    "Prescription.PrescriptionId",
                    "Invalid prescription.");
            }

            if (Prescription.PatientId <= 0)
            {
                ModelState.AddModelError(
                    "Prescription.PatientId",
                    "Please select a patient.");
            }

            if (Prescription.DoctorId <= 0)
            {
                ModelState.AddModelError(
                    "Prescription.DoctorId",
                    "Please select a doctor.");
            }

            // A default DateTime is 01/01/0001 00:00, which the property keeps when no date is
            // bound.
            if (Prescription.PrescriptionDate == default)
            {
                ModelState.AddModelError(
                    "Prescription.PrescriptionDate",
                    "Please select prescription date.");
            }

            // Accepts times from 00:00:00 up to, but not including, 24:00:00. For example 23:59
            // passes, while a value of one full day fails.
            if (Prescription.PrescriptionTime < TimeSpan.Zero ||
                Prescription.PrescriptionTime >= TimeSpan.FromDays(1))
            {
                ModelState.AddModelError(
                    "Prescription.PrescriptionTime",
                    "Please enter a valid prescription time.");
            }

            if (!string.IsNullOrWhiteSpace(Prescription.Diagnosis) &&
                Prescription.Diagnosis.Length > 500)
            {
                ModelState.AddModelError(
                    "Prescription.Diagnosis",
                    "Diagnosis cannot exceed 500 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Prescription.Notes) &&
                Prescription.Notes.Length > 500)
            {
                ModelState.AddModelError(
                    "Prescription.Notes",
                    "Notes cannot exceed 500 characters.");
            }

            // These are the canonical spellings written to the database.
            var allowedStatuses = new[]
            {
    "Active",
    "Completed",
    "Cancelled"
};

            // Matching ignores case, and the else branch replaces the posted value with the
            // canonical spelling, so "completed" is saved as "Completed".
            if (string.IsNullOrWhiteSpace(Prescription.Status) ||
                !allowedStatuses.Contains(
                    Prescription.Status,
                    StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    "Prescription.Status",
                    "Invalid prescription status.");
            }
            else
            {
                Prescription.Status = allowedStatuses.First(
                    x => x.Equals(
                        Prescription.Status,
                        StringComparison.OrdinalIgnoreCase));
            }
            // Counted after the blank-row filter above, so only rows with a selected medicine
            // count.
            if (Prescription.Details.Count == 0)
            {
                ModelState.AddModelError(
                    "Prescription.Details",
                    "Please add at least one medicine.");
            }

            foreach (var detail in Prescription.Details)
            {
                if (detail.ItemId <= 0)
                {
                    ModelState.AddModelError(
                        "Prescription.Details",
                        "Please select a medicine.");
                }

                if (detail.Quantity <= 0)
                {
                    ModelState.AddModelError(
                        "Prescription.Details",
                        "Medicine quantity must be greater than zero.");
                }

                // Quantity is decimal, so fractional amounts such as 0.5 pass. The accepted range
                // is above 0 up to 100000 inclusive.
                if (detail.Quantity > 100000)
                {
                    ModelState.AddModelError(
                        "Prescription.Details",
                        "Medicine quantity is too large.");
                }

                if (!string.IsNullOrWhiteSpace(detail.Dose) &&
                    detail.Dose.Length > 200)
                {
                    ModelState.AddModelError(
                        "Prescription.Details",
                        "Medicine dose cannot exceed 200 characters.");
                }

                if (!string.IsNullOrWhiteSpace(detail.Frequency) &&
                    detail.Frequency.Length > 200)
                {
                    ModelState.AddModelError(
                        "Prescription.Details",
                        "Medicine frequency cannot exceed 200 characters.");
                }

                if (!string.IsNullOrWhiteSpace(detail.Duration) &&
                    detail.Duration.Length > 200)
                {
                    ModelState.AddModelError(
                        "Prescription.Details",
                        "Medicine duration cannot exceed 200 characters.");
                }
            }

            // Covers both the attribute errors raised during binding and the errors added above.
            // Nothing has been written to the database at this point.
            if (!ModelState.IsValid)
            {
                // Dropdown lists are not posted back, so they are reloaded before the form is
                // shown again.
                await using var validationCon =
                    new SqlConnection(
                        _config.GetConnectionString("B2BDB"));

                await validationCon.OpenAsync();

                await LoadPatientsAsync(
                    validationCon,
                    companyId.Value);

                await LoadAdmissionsAsync(
                    validationCon,
                    companyId.Value,
                    Prescription.PatientId);

                await LoadDoctorsAsync(
                    validationCon,
                    companyId.Value);

                await LoadItemsAsync(
                    validationCon,
                    companyId.Value);

                return Page();
            }

            await using var con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            // Every read and write from here to Commit is given this transaction, so the header
            // rewrite and the line replacement commit or roll back together.
            await using var tran = con.BeginTransaction();

            try
            {
                // Rereads the stored header inside the transaction. If the row is missing or
                // belongs to another company, the save ends with a rollback and a redirect.
                var existing =
                    await con.QueryFirstOrDefaultAsync<PrescriptionExistingModel>(
                        @"
SELECT
    PrescriptionId,
    CompanyId,
    PatientId,
 PatientAdmissionId,
    DoctorId,
    PrescriptionDate,
    PrescriptionTime,
    Status
FROM Prescriptions
WHERE
    PrescriptionId = @PrescriptionId
    AND CompanyId = @CompanyId;
",
                        new
                        {
                            PrescriptionId =
                                Prescription.PrescriptionId,
                            CompanyId =
                                companyId.Value
                        },
                        tran);

                if (existing == null)
                {
                    tran.Rollback();
                    return RedirectToPage("Index");
                }

                // The posted patient and admission are replaced by the stored values, so an edit
                // cannot move the prescription to another patient or admission. The checks below
                // then run against the stored values.
                Prescription.PatientId = existing.PatientId;

                Prescription.PatientAdmissionId = existing.PatientAdmissionId;
                // COUNT(1) is 0 for a patient that is missing, inactive or in another company.
                // Each failure in this block adds a model error and throws ValidationException,
                // which the first catch turns into a redisplayed form.
                var patientExists = await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(1)
FROM Patients
WHERE
    PatientId = @PatientId
    AND CompanyId = @CompanyId
    AND IsActive = 1;
",
                    new
                    {
                        PatientId =
                            Prescription.PatientId,
                        CompanyId =
                            companyId.Value
                    },
                    tran);

                if (patientExists == 0)
                {
                    ModelState.AddModelError(
                        "Prescription.PatientId",
                        "Selected patient is invalid or inactive.");

                    throw new ValidationException("Invalid patient.");
                }

                var doctorExists = await con.ExecuteScalarAsync<int>(
                    @"
SELECT COUNT(1)
FROM Doctors
WHERE
    DoctorId = @DoctorId
    AND CompanyId = @CompanyId
    AND IsActive = 1;
",
                    new
                    {
                        DoctorId =
                            Prescription.DoctorId,
                        CompanyId =
                            companyId.Value
                    },
                    tran);

                if (doctorExists == 0)
                {
                    ModelState.AddModelError(
                        "Prescription.DoctorId",
                        "Selected doctor is invalid or inactive.");

                    throw new ValidationException(
                        "Invalid doctor.");
                }

                // A null or zero admission means none is linked, so the ownership check is
                // skipped.
                if (Prescription.PatientAdmissionId.HasValue &&
                    Prescription.PatientAdmissionId.Value > 0)
                {
                    // The admission must belong to this patient within this company; no IsActive
                    // condition is applied.
                    var admissionBelongsToPatient = await con.ExecuteScalarAsync<int>(
                        @"
SELECT COUNT(1)
FROM PatientAdmissions
WHERE
    PatientAdmissionId = @PatientAdmissionId
    AND PatientId = @PatientId
    AND CompanyId = @CompanyId;
",
                        new
                        {
                            PatientAdmissionId =
                                Prescription.PatientAdmissionId.Value,
                            PatientId =
                                Prescription.PatientId,
                            CompanyId =
                                companyId.Value
                        },
                        tran);

                    if (admissionBelongsToPatient == 0)
                    {
                        ModelState.AddModelError(
                            "Prescription.PatientAdmissionId",
                            "Selected admission does not belong to the selected patient.");

                        throw new ValidationException(
                            "Invalid admission.");
                    }
                }

                // Each line's medicine must be active and not deleted in this company. The first
                // failing line stops the loop by throwing.
                foreach (var detail in Prescription.Details)
                {
                    var itemExists = await con.ExecuteScalarAsync<int>(
                        @"
SELECT COUNT(1)
FROM Items
WHERE
    ItemId = @ItemId
    AND CompanyId = @CompanyId
    AND IsActive = 1
    AND IsDeleted = 0;
",
                        new
                        {
                            ItemId =
                                detail.ItemId,
                            CompanyId =
                                companyId.Value
                        },
                        tran);

                    if (itemExists == 0)
                    {
                        ModelState.AddModelError(
                            "Prescription.Details",
                            "One or more selected medicines are invalid or inactive.");

                        throw new ValidationException(
                            "Invalid medicine.");
                    }
                }

                // Another prescription for the same patient, doctor, date and time counts as a
                // duplicate unless it is cancelled. ISNULL treats a NULL status as not cancelled,
                // and the PrescriptionId condition excludes the row being edited.
                var duplicateExists =
    await con.ExecuteScalarAsync<int>(
        @"
SELECT COUNT(1)
FROM Prescriptions
WHERE
    CompanyId = @CompanyId
    AND PatientId = @PatientId
    AND DoctorId = @DoctorId
    AND PrescriptionDate = @PrescriptionDate
    AND PrescriptionTime = @PrescriptionTime
    AND PrescriptionId <> @PrescriptionId
    AND ISNULL(Status, '') <> 'Cancelled';
",
        new
        {
            CompanyId =
                companyId.Value,

            PatientId =
                Prescription.PatientId,

            DoctorId =
                Prescription.DoctorId,

            PrescriptionDate =
                Prescription.PrescriptionDate.Date,

            PrescriptionTime =
                Prescription.PrescriptionTime,

            PrescriptionId =
                Prescription.PrescriptionId
        },
        tran);

                if (duplicateExists > 0)
                {
                    ModelState.AddModelError(
                        "Prescription.PrescriptionTime",
                        "Another prescription already exists for this patient, doctor, date and time.");

                    throw new ValidationException("Duplicate prescription.");
                }
                // Stored lines must be read before the DELETE below, because they are gone
                // afterwards. Only ItemId and Quantity are needed to price them.
                var oldDetails = await con.QueryAsync<PrescriptionDetailInputModel>(
    @"
SELECT
    ItemId,
    Quantity
FROM PrescriptionDetails
WHERE PrescriptionId = @PrescriptionId;
",
    new
    {
        PrescriptionId = Prescription.PrescriptionId
    },
    tran);

                // Both totals are computed from the Items table's current prices and discounts,
                // inside the same transaction.
                var oldPrescriptionAmount = await CalculatePrescriptionAmountAsync(
                    con,
                    tran,
                    oldDetails.ToList(),
                    companyId.Value);

                var newPrescriptionAmount = await CalculatePrescriptionAmountAsync(
                    con,
                    tran,
                    Prescription.Details,
                    companyId.Value);

                // PatientId and PatientAdmissionId are absent from the SET list, which matches the
                // stored values copied in above. UpdatedAt comes from the database clock in UTC.
                await con.ExecuteAsync(
                    @"
UPDATE Prescriptions
SET
    DoctorId = @DoctorId,
    PrescriptionDate = @PrescriptionDate,
    PrescriptionTime = @PrescriptionTime,
    Diagnosis = @Diagnosis,
       Status = @Status,
    UpdatedBy = @UpdatedBy,
    UpdatedAt = SYSUTCDATETIME()
WHERE
    PrescriptionId = @PrescriptionId
    AND CompanyId = @CompanyId;
",
                    new
                    {
                        PrescriptionId =
                            Prescription.PrescriptionId,

                        CompanyId =
                            companyId.Value,

                        DoctorId =
                            Prescription.DoctorId,

                        PrescriptionDate =
                            Prescription.PrescriptionDate.Date,

                        PrescriptionTime =
                            Prescription.PrescriptionTime,

                        Diagnosis =
                            Prescription.Diagnosis,

Status =
    Prescription.Status,
                        UpdatedBy =
                              userId
                    },
                    tran);

                // Lines are replaced wholesale: all stored lines are deleted and the validated
                // list is inserted, so PrescriptionDetailId values change on each save.
                await con.ExecuteAsync(
                    @"
DELETE FROM PrescriptionDetails
WHERE PrescriptionId = @PrescriptionId;
",
                    new
                    {
                        PrescriptionId =
                            Prescription.PrescriptionId
                    },
                    tran);

                foreach (var detail in Prescription.Details)
                {
                    await con.ExecuteAsync(
                        @"
INSERT INTO PrescriptionDetails
(
    PrescriptionId,
    ItemId,
    Dose,
    Frequency,
    Duration,
    Quantity,
    CreatedBy,
    CreatedAt
)
VALUES
(
    @PrescriptionId,
    @ItemId,
    @Dose,
    @Frequency,
    @Duration,
    @Quantity,
    @CreatedBy,
    SYSUTCDATETIME()
);
",
                        new
                        {
                            PrescriptionId = Prescription.PrescriptionId,
                            ItemId = detail.ItemId,
                            Dose = detail.Dose,
                            Frequency = detail.Frequency,
                            Duration = detail.Duration,
                            Quantity = detail.Quantity,
                            CreatedBy =userId
                        },
                        tran);
                }

                         
                // The commit comes before the invoice adjustment, so the invoice service is called
                // only after the prescription changes are committed.
                tran.Commit();
                // Passes both totals. How the invoice is changed from them is decided inside
                // InvoiceService.
                await _invoiceService.AdjustHealthcareInvoiceAsync(
    companyId: companyId.Value,
    patientId: Prescription.PatientId,
    oldAmount: oldPrescriptionAmount,
    newAmount: newPrescriptionAmount,
    userId: userId);

                TempData["Success"] =
                    $"Prescription {Prescription.PrescriptionNo} updated successfully.";

                return RedirectToPage("Index");
            }
            catch (ValidationException)
            {
                // Rollback errors are ignored so the form can still be redisplayed. This catch
                // also receives the ValidationException from CalculatePrescriptionAmountAsync,
                // which adds no model error of its own.
                try
                {
                    tran.Rollback();
                }
                catch
                {
                }
                // Dropdowns are loaded on a separate connection, the same way as on the earlier
                // validation path.
                await using var validationCon =
                    new SqlConnection(
                        _config.GetConnectionString("B2BDB"));

                await validationCon.OpenAsync();

                await LoadPatientsAsync(
                    validationCon,
                    companyId.Value);

                await LoadAdmissionsAsync(
                    validationCon,
                    companyId.Value,
                    Prescription.PatientId);

                await LoadDoctorsAsync(
                    validationCon,
                    companyId.Value);

                await LoadItemsAsync(
                    validationCon,
                    companyId.Value);

                return Page();
            }
            catch
            {
                // Any other exception rolls back, ignoring rollback errors, and the bare throw
                // rethrows the exception with its stack trace unchanged.
                try
                {
                    tran.Rollback();
                }
                catch
                {
                }

                throw;
            }
        }
        /// <summary>
        /// Sums quantity × price × (1 − discount/100) over the lines. Each line is rounded to two
        /// places away from zero, and the total is rounded again. For quantity 3, price 12.50 and
        /// discount 10 the line is 3 × 12.50 × 0.9 = 33.75.
        /// </summary>
        private async Task<decimal> CalculatePrescriptionAmountAsync(
    SqlConnection con,
    SqlTransaction transaction,
    List<PrescriptionDetailInputModel> details,
    long companyId)
        {
            // A null or empty list prices to 0 without querying.
            if (details == null || details.Count == 0)
            {
                return 0;
            }

            decimal total = 0;

            foreach (var detail in details)
            {
                // The lookup ignores IsActive and IsDeleted, so stored lines whose medicine was
                // later deactivated still get a price. A missing item throws ValidationException,
                // which the save path handles as a form error.
                var item = await con.QueryFirstOrDefaultAsync(
                    @"
SELECT
    ItemId,
    DefaultPrice,
    DiscountPercent,
    IsActive,
    IsDeleted
FROM Items
WHERE
    ItemId = @ItemId
    AND CompanyId = @CompanyId;
",
                    new
                    {
                        ItemId = detail.ItemId,
                        CompanyId = companyId
                    },
                    transaction);

                if (item == null)
                {
                    throw new ValidationException(
                        "One or more medicines could not be found.");
                }

                // The row is dynamic, so a NULL price or discount becomes 0 and any other value is
                // cast to decimal.
                var price = item.DefaultPrice == null
                    ? 0M
                    : (decimal)item.DefaultPrice;

                var discountPercent = item.DiscountPercent == null
                    ? 0M
                    : (decimal)item.DiscountPercent;

                var quantity = detail.Quantity;

                // Lines with zero or negative quantity add nothing. The check comes after the item
                // lookup, so a missing item still throws.
                if (quantity <= 0)
                {
                    continue;
                }

                // Midpoint example: quantity 1, price 0.25 and discount 50 give 0.125, which
                // rounds away from zero to 0.13.
                var lineTotal =
                    Math.Round(
                        quantity *
                        price *
                        (1 - discountPercent / 100M),
                        2,
                        MidpointRounding.AwayFromZero);

                total += lineTotal;
            }

            // Each added value already has two decimal places, so this final rounding leaves their
            // sum unchanged.
            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Lists the company's active patients, sorted by first name and then last name, with
        /// display text from BuildPatientName.
        /// </summary>
        private async Task LoadPatientsAsync(
            SqlConnection con,
            long companyId)
        {
            var patients = await con.QueryAsync(
                @"
SELECT
    PatientId AS Value,
    PatientCode,
    FirstName,
    MiddleName,
    LastName
FROM Patients
WHERE
    CompanyId = @CompanyId
    AND IsActive = 1
ORDER BY
    FirstName,
    LastName;
",
                new
                {
                    CompanyId =
                        companyId
                });

            // Value is the patient id as a string, which the select posts back into
            // Prescription.PatientId.
            Patients = patients.Select(x =>
                new SelectListItem
                {
                    Value =
                        x.Value.ToString(),

                    Text =
                        BuildPatientName(
                            x.PatientCode,
                            x.FirstName,
                            x.MiddleName,
                            x.LastName)
                })
                .ToList();
        }
        /// <summary>
        /// Fills the admissions of one patient, newest AdmissionDate first with the id as
        /// tie-breaker. No activity filter is applied.
        /// </summary>
        private async Task LoadAdmissionsAsync(
            SqlConnection con,
            long companyId,
            long patientId)
        {
            // A patientId of 0 or less skips the query and leaves an empty list.
            if (patientId <= 0)
            {
                Admissions =
                    new List<SelectListItem>();

                return;
            }

            var admissions = await con.QueryAsync(
                @"
SELECT
    PatientAdmissionId AS Value,
    PatientAdmissionNo,
    AdmissionDate,
    AdmissionType
FROM PatientAdmissions
WHERE
    CompanyId = @CompanyId
    AND PatientId = @PatientId
ORDER BY
    AdmissionDate DESC,
    PatientAdmissionId DESC;
",
                new
                {
                    CompanyId =
                        companyId,

                    PatientId =
                        patientId
                });

            // Only the admission number is shown as the option text.
            Admissions = admissions.Select(x =>
                new SelectListItem
                {
                    Value =
                        x.Value.ToString(),

                    Text =
                        x.PatientAdmissionNo
                })
                .ToList();
        }
        /// <summary>
        /// Lists the company's active doctors, ordered by name.
        /// </summary>
        private async Task LoadDoctorsAsync(
            SqlConnection con,
            long companyId)
        {
            var doctors =
                await con.QueryAsync(
                    @"
SELECT
    DoctorId AS Value,
    DoctorName,
    DoctorCode
FROM Doctors
WHERE
    CompanyId = @CompanyId
    AND IsActive = 1
ORDER BY
    DoctorName;
",
                    new
                    {
                        CompanyId =
                            companyId
                    });

            // The code is appended in parentheses only when it is not blank, giving "Name (Code)".
            Doctors =
                doctors
                    .Select(x =>
                        new SelectListItem
                        {
                            Value =
                                x.Value.ToString(),

                            Text =
                                string.IsNullOrWhiteSpace(
                                    x.DoctorCode)
                                    ? x.DoctorName
                                    : $"{x.DoctorName} ({x.DoctorCode})"
                        })
                    .ToList();
        }

        /// <summary>
        /// Lists only active, non-deleted items, the same condition the save uses to accept a
        /// medicine.
        /// </summary>
        private async Task LoadItemsAsync(
            SqlConnection con,
            long companyId)
        {
            var items =
                await con.QueryAsync(
                    @"
SELECT
    ItemId AS Value,
    ItemName,
    SKU
FROM Items
WHERE
    CompanyId = @CompanyId
    AND IsActive = 1
    AND IsDeleted = 0
ORDER BY
    ItemName;
",
                    new
                    {
                        CompanyId =
                            companyId
                    });

            // The SKU is appended in parentheses only when it is not blank.
            Items =
                items
                    .Select(x =>
                        new SelectListItem
                        {
                            Value =
                                x.Value.ToString(),

                            Text =
                                string.IsNullOrWhiteSpace(
                                    x.SKU)
                                    ? x.ItemName
                                    : $"{x.ItemName} ({x.SKU})"
                        })
                    .ToList();
        }

        /// <summary>
        /// Joins the non-blank name parts with single spaces and prefixes the code. For code "P7",
        /// first name "Ana", a blank middle name and last name "Diaz", the text is "P7 - Ana Diaz".
        /// </summary>
        private static string BuildPatientName(
            string patientCode,
            string firstName,
            string middleName,
            string lastName)
        {
            var name =
                string.Join(
                    " ",
                    new[]
                    {
                        firstName,
                        middleName,
                        lastName
                    }
                    .Where(x =>
                        !string.IsNullOrWhiteSpace(x)));

            return $"{patientCode} - {name}";
        }
        /// <summary>
        /// Shape of the header row reread inside the save transaction; only PatientId and
        /// PatientAdmissionId are taken from it.
        /// </summary>
        public class PrescriptionExistingModel
        {
            public long PrescriptionId { get; set; }

            public long CompanyId { get; set; }

            public long PatientId { get; set; }

            public long? PatientAdmissionId { get; set; }

            public long DoctorId { get; set; }

            public DateTime PrescriptionDate { get; set; }

            public TimeSpan PrescriptionTime { get; set; }

            public string Status { get; set; } =
                string.Empty;
        }
        /// <summary>
        /// Bound form model for the header. Dapper also fills it from the GET query by matching
        /// column names to property names.
        /// </summary>
        public class PrescriptionInputModel
        {
            public long PrescriptionId { get; set; }

            public long CompanyId { get; set; }

            [Required]
            public long PatientId { get; set; }

            /// <summary>
            /// Nullable because a prescription need not be linked to an admission.
            /// </summary>
            public long? PatientAdmissionId { get; set; }

            [Required]
            public long DoctorId { get; set; }
            /// <summary>
            /// Not part of the UPDATE. On POST it holds whatever was bound and is used only in the
            /// success message.
            /// </summary>
            public string PrescriptionNo { get; set; } = string.Empty;


            [Required]
            public DateTime PrescriptionDate { get; set; }

            [Required]
            public TimeSpan PrescriptionTime { get; set; }

            [StringLength(500)]
            public string? Diagnosis { get; set; }

            [StringLength(500)]
            public string? Notes { get; set; }

            /// <summary>
            /// The "Active" default applies to a new instance; on GET the stored status replaces
            /// it.
            /// </summary>
            [Required]
            public string Status { get; set; } = "Active";




            /// <summary>
            /// Filled from the PrescriptionDetails query on GET and from form fields on POST.
            /// </summary>
            public List<PrescriptionDetailInputModel> Details { get; set; } = new();
        }

        /// <summary>
        /// Medicine line model used for form rows, for the GET query and for the stored-line read
        /// before repricing, where only ItemId and Quantity are selected.
        /// </summary>
        public class PrescriptionDetailInputModel
        {
            public long PrescriptionDetailId { get; set; }

            public long PrescriptionId { get; set; }

            [Required]
            public long ItemId { get; set; }

            [StringLength(200)]
            public string? Dose { get; set; }

            [StringLength(200)]
            public string? Frequency { get; set; }

            [StringLength(200)]
            public string? Duration { get; set; }

            /// <summary>
            /// Decimal, so fractional quantities are accepted; a new instance starts at 1.
            /// </summary>
            public decimal Quantity { get; set; } = 1;
        }
    }
}
