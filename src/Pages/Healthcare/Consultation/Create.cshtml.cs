/*
 * Creates a healthcare consultation for the company held in session. GET fills in defaults and the
 * option lists. POST validates the form, writes the consultation and a linked medical record, then
 * may raise an invoice. A third handler returns a patient's current admission as JSON. Each
 * handler reads CompanyId from session and checks the CONSULTATION_CREATE permission first, and
 * every query is filtered by that company. POST validates in two passes, first field rules and
 * then database checks, and redraws the form with reloaded lists when either pass fails; invoicing
 * runs only after the two inserts have committed.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace TalriVan.Pages.Healthcare.Consultation
{
    /// <summary>
    /// Page model for the consultation create form; Patients, Admissions and Doctors are rebuilt by
    /// LoadDropdownsAsync before any Page() result so the view always has option lists to render.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Source of the "B2BDB" connection string; each handler builds and opens its own
        /// SqlConnection from it rather than holding one open on the instance.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Checks named permission codes against the current HttpContext; every handler in this
        /// page asks for CONSULTATION_CREATE.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Raises the consultation invoice after the consultation and medical record have been
        /// committed.
        /// </summary>
        private readonly InvoiceService _invoiceService;

        /// <summary>
        /// All three dependencies come from dependency injection and are kept unchanged for the
        /// lifetime of the page model instance.
        /// </summary>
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
        /// Bound from the posted form on POST only, since BindProperty without SupportsGet does not
        /// bind on GET requests; the initializer keeps it non-null for the GET defaults.
        /// </summary>
        [BindProperty]
        public ConsultationInputModel Consultation { get; set; } =
            new ConsultationInputModel();

        /// <summary>
        /// Option list of active patients for the select box, filled by LoadDropdownsAsync and not
        /// posted back, so it must be reloaded before every re-render.
        /// </summary>
        public List<SelectListItem> Patients { get; set; } = new();

        /// <summary>
        /// Holds at most one entry: the latest 'Admitted' admission of the selected patient, or
        /// nothing when no patient is chosen.
        /// </summary>
        public List<SelectListItem> Admissions { get; set; } = new();

        /// <summary>
        /// Option list of the company's active doctors ordered by name, filled by
        /// LoadDropdownsAsync.
        /// </summary>
        public List<SelectListItem> Doctors { get; set; } = new();

        public async Task<IActionResult> OnGetAsync()
        {
            // Missing CompanyId in session means no signed-in company context, so the user is sent
            // to login before any permission or database work.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // Permission is checked after the session test, so a request without a company never
            // reaches the permission service.
            bool permission = await _permissionService
                .HasPermission(
                    HttpContext,
                    "CONSULTATION_CREATE"
                );

            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Defaults for a new form: today's date, a time five minutes from now so the POST rule
            // "later than now" passes if submitted promptly, and status Scheduled.
            Consultation.ConsultationDate = DateTime.Today;

            Consultation.ConsultationTime =
                DateTime.Now
                    .AddMinutes(5)
                    .TimeOfDay;

            Consultation.Status = "Scheduled";

            // Disposed at the end of the handler by the using declaration.
            using var con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"
                    )
                );

            await con.OpenAsync();

            // On GET the bound model is fresh, so PatientId is 0 and null is passed; Admissions
            // therefore starts empty until the page asks OnGetCurrentAdmissionAsync for a
            // patient's admission.
            await LoadDropdownsAsync(
                con,
                companyId.Value,
                Consultation.PatientId > 0
                    ? Consultation.PatientId
                    : null
            );

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId"
                );

            // UserId may be absent; every CreatedBy below falls back to 0 through userId ?? 0
            // rather than blocking the save.
            var userId =
                HttpContext.Session.GetInt32(
                    "UserId"
                );

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // Repeats the GET permission check because a POST can be sent without first loading
            // the form.
            bool permission = await _permissionService
                .HasPermission(
                    HttpContext,
                    "CONSULTATION_CREATE"
                );

            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Free-text fields are trimmed before validation, so the 500-character limits below
            // measure trimmed text and whitespace-only input becomes empty.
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

            // PatientId and DoctorId are non-nullable longs, so an unselected option arrives as 0;
            // anything not above zero counts as no selection.
            if (Consultation.PatientId <= 0)
            {
                ModelState.AddModelError(
                    "Consultation.PatientId",
                    "Please select a patient."
                );
            }

            if (Consultation.DoctorId <= 0)
            {
                ModelState.AddModelError(
                    "Consultation.DoctorId",
                    "Please select a doctor."
                );
            }

            var today = DateTime.Today;

            // A default DateTime (year 1, January 1) means no usable date was bound. Only the date
            // part is compared with today, so any time component in the bound value is ignored.
            if (Consultation.ConsultationDate == default)
            {
                ModelState.AddModelError(
                    "Consultation.ConsultationDate",
                    "Consultation date is required."
                );
            }
            else if (
                Consultation.ConsultationDate.Date < today
            )
            {
                ModelState.AddModelError(
                    "Consultation.ConsultationDate",
                    "Consultation date cannot be in the past."
                );
            }

            // ConsultationTime must fall in the range 00:00 inclusive to 24:00 exclusive. For a
            // booking dated today it must also be strictly later than the clock: at 10:30:15, a
            // time of 10:30 is rejected and 10:31 is accepted.
            if (
                Consultation.ConsultationTime <
                TimeSpan.Zero
                ||
                Consultation.ConsultationTime >=
                TimeSpan.FromDays(1)
            )
            {
                ModelState.AddModelError(
                    "Consultation.ConsultationTime",
                    "Please enter a valid consultation time."
                );
            }
            else if (
                Consultation.ConsultationDate.Date == today
                &&
                Consultation.ConsultationTime <=
                DateTime.Now.TimeOfDay
            )
            {
                ModelState.AddModelError(
                    "Consultation.ConsultationTime",
                    "For today's consultation, time must be later than the current time."
                );
            }

            // Chief complaint is the only required text field; a whitespace-only value was trimmed
            // to empty above and fails here, while the length check runs only on non-empty text.
            if (
                string.IsNullOrWhiteSpace(
                    Consultation.ChiefComplaint
                )
            )
            {
                ModelState.AddModelError(
                    "Consultation.ChiefComplaint",
                    "Chief complaint is required."
                );
            }
            else if (
                Consultation.ChiefComplaint.Length > 500
            )
            {
                ModelState.AddModelError(
                    "Consultation.ChiefComplaint",
                    "Chief complaint cannot exceed 500 characters."
                );
            }

            // Optional text fields are checked only when present, each with the same 500-character
            // limit as the chief complaint, and each error is keyed to its own field for the view.
            if (
                !string.IsNullOrWhiteSpace(
                    Consultation.Symptoms
                )
                &&
                Consultation.Symptoms.Length > 500
            )
            {
                ModelState.AddModelError(
                    "Consultation.Symptoms",
                    "Symptoms cannot exceed 500 characters."
                );
            }

            if (
                !string.IsNullOrWhiteSpace(
                    Consultation.Examination
                )
                &&
                Consultation.Examination.Length > 500
            )
            {
                ModelState.AddModelError(
                    "Consultation.Examination",
                    "Examination cannot exceed 500 characters."
                );
            }

            if (
                !string.IsNullOrWhiteSpace(
                    Consultation.Diagnosis
                )
                &&
                Consultation.Diagnosis.Length > 500
            )
            {
                ModelState.AddModelError(
                    "Consultation.Diagnosis",
                    "Diagnosis cannot exceed 500 characters."
                );
            }

            if (
                !string.IsNullOrWhiteSpace(
                    Consultation.TreatmentPlan
                )
                &&
                Consultation.TreatmentPlan.Length > 500
            )
            {
                ModelState.AddModelError(
                    "Consultation.TreatmentPlan",
                    "Treatment plan cannot exceed 500 characters."
                );
            }

            if (
                !string.IsNullOrWhiteSpace(
                    Consultation.Advice
                )
                &&
                Consultation.Advice.Length > 500
            )
            {
                ModelState.AddModelError(
                    "Consultation.Advice",
                    "Advice cannot exceed 500 characters."
                );
            }

            if (
                !string.IsNullOrWhiteSpace(
                    Consultation.Notes
                )
                &&
                Consultation.Notes.Length > 500
            )
            {
                ModelState.AddModelError(
                    "Consultation.Notes",
                    "Notes cannot exceed 500 characters."
                );
            }

            // Status is forced to Scheduled whatever the form posted, so the client cannot create
            // a consultation in another state.
            Consultation.Status = "Scheduled";

            // First pass fails without touching patient, doctor or consultation data; a separate
            // connection is opened only to reload the option lists for the re-rendered form.
            if (!ModelState.IsValid)
            {
                using var errorCon =
                    new SqlConnection(
                        _config.GetConnectionString(
                            "B2BDB"
                        )
                    );

                await errorCon.OpenAsync();

                await LoadDropdownsAsync(
                    errorCon,
                    companyId.Value,
                    Consultation.PatientId > 0
                        ? Consultation.PatientId
                        : null
                );

                return Page();
            }

            using var con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"
                    )
                );

            await con.OpenAsync();

            // Second pass, against the database. The patient must belong to the session company,
            // so an id from another company reads as not existing. IsActive != true on the dynamic
            // row treats both false and NULL as inactive.
            var patientExists =
                await con.QueryFirstOrDefaultAsync(
                    @"
                SELECT
                    PatientId,
                    PatientCode,
                    FirstName,
                    LastName,
                    IsActive
                FROM Patients
                WHERE PatientId = @PatientId
                  AND CompanyId = @CompanyId
                ",
                    new
                    {
                        PatientId = Consultation.PatientId,
                        CompanyId = companyId.Value
                    }
                );

            if (patientExists == null)
            {
                ModelState.AddModelError(
                    "Consultation.PatientId",
                    "Selected patient does not exist."
                );
            }
            else if (
                patientExists.IsActive != true
            )
            {
                ModelState.AddModelError(
                    "Consultation.PatientId",
                    "Selected patient is inactive."
                );
            }

            // Same rule for the doctor: it must exist in the session company and have IsActive
            // equal to true.
            var doctorExists =
                await con.QueryFirstOrDefaultAsync(
                    @"
                SELECT
                    DoctorId,
                    DoctorName,
                    Specialization,
                    IsActive
                FROM Doctors
                WHERE DoctorId = @DoctorId
                  AND CompanyId = @CompanyId
                ",
                    new
                    {
                        DoctorId = Consultation.DoctorId,
                        CompanyId = companyId.Value
                    }
                );

            if (doctorExists == null)
            {
                ModelState.AddModelError(
                    "Consultation.DoctorId",
                    "Selected doctor does not exist."
                );
            }
            else if (
                doctorExists.IsActive != true
            )
            {
                ModelState.AddModelError(
                    "Consultation.DoctorId",
                    "Selected doctor is inactive."
                );
            }

            // Admission is optional; a null or non-positive id is not looked up. A positive id
            // must belong to the same patient and company and still have status 'Admitted'.
            if (
                Consultation.PatientAdmissionId
                .HasValue
                &&
                Consultation.PatientAdmissionId.Value > 0
            )
            {
                var admissionExists =
                    await con.QueryFirstOrDefaultAsync(
                        @"
                    SELECT
                        PatientAdmissionId,
                        PatientId,
                        PatientAdmissionNo,
                        AdmissionDate,
                        Status
                    FROM PatientAdmissions
                    WHERE PatientAdmissionId =
                          @PatientAdmissionId

                      AND PatientId =
                          @PatientId

                      AND CompanyId =
                          @CompanyId

                      AND Status = 'Admitted'
                ",
                        new
                        {
                            PatientAdmissionId =
                                Consultation.PatientAdmissionId.Value,

                            PatientId =
                                Consultation.PatientId,

                            CompanyId =
                                companyId.Value
                        }
                    );

                if (admissionExists == null)
                {
                    ModelState.AddModelError(
                        "Consultation.PatientAdmissionId",
                        "Selected admission does not belong to the selected patient."
                    );
                }
            }

            // Counts consultations already booked for the same company, patient, doctor, date and
            // exact time, ignoring cancelled ones. Any count above zero blocks the save, and the
            // error is attached to the time field so the user changes the slot.
            var duplicateConsultation =
                await con.ExecuteScalarAsync<int>(
                    @"
                SELECT COUNT(1)
                FROM Consultations
                WHERE CompanyId = @CompanyId
                  AND PatientId = @PatientId
                  AND DoctorId = @DoctorId
                  AND ConsultationDate =
                      @ConsultationDate
                  AND ConsultationTime =
                      @ConsultationTime
                  AND Status <> 'Cancelled'
                ",
                    new
                    {
                        CompanyId = companyId.Value,
                        PatientId = Consultation.PatientId,
                        DoctorId = Consultation.DoctorId,
                        ConsultationDate =
                            Consultation.ConsultationDate,
                        ConsultationTime =
                            Consultation.ConsultationTime
                    }
                );

            if (duplicateConsultation > 0)
            {
                ModelState.AddModelError(
                    "Consultation.ConsultationTime",
                    "A consultation already exists for this patient, doctor, date and time."
                );
            }

            // Second-pass errors reuse the already open connection to reload the lists before
            // returning the form.
            if (!ModelState.IsValid)
            {
                await LoadDropdownsAsync(
                    con,
                    companyId.Value,
                    Consultation.PatientId > 0
                        ? Consultation.PatientId
                        : null
                );

                return Page();
            }

            // The consultation insert and its medical-record insert share this transaction, so
            // either both rows are written or neither is. It is disposed when the handler ends.
            await using var transaction =
                await con.BeginTransactionAsync();

            try
            {
                // OUTPUT INSERTED.ConsultationId returns the new key from the same statement, and
                // the medical-record row below needs it. CreatedAt is stamped in UTC on the
                // server, not from the web server clock.
                long consultationId =
                    await con.ExecuteScalarAsync<long>(
                        @"

                INSERT INTO Consultations
                (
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
                    Status,
                    CreatedBy,
                    CreatedAt
                )

                OUTPUT INSERTED.ConsultationId

                VALUES
                (
                    @CompanyId,
                    @PatientId,
                    @PatientAdmissionId,
                    @DoctorId,
                    @ConsultationDate,
                    @ConsultationTime,
                    @ChiefComplaint,
                    @Symptoms,
                    @Examination,
                    @Diagnosis,
                    @TreatmentPlan,
                    @Advice,
                    @Notes,
                    @Status,
                    @CreatedBy,
                    SYSUTCDATETIME()
                );

            ",
                        new
                        {
                            CompanyId =
                                companyId.Value,

                            PatientId =
                                Consultation.PatientId,

                            PatientAdmissionId =
                                Consultation.PatientAdmissionId,

                            DoctorId =
                                Consultation.DoctorId,

                            ConsultationDate =
                                Consultation.ConsultationDate,

                            ConsultationTime =
                                Consultation.ConsultationTime,

                            ChiefComplaint =
                                Consultation.ChiefComplaint,

                            Symptoms =
                                Consultation.Symptoms,

                            Examination =
                                Consultation.Examination,

                            Diagnosis =
                                Consultation.Diagnosis,

                            TreatmentPlan =
                                Consultation.TreatmentPlan,

                            Advice =
                                Consultation.Advice,

                            Notes =
                                Consultation.Notes,

                            Status =
                                "Scheduled",

                            CreatedBy =
                                userId ?? 0
                        },
                        transaction
                    );

                // Combines chief complaint, symptoms and examination into one text block; it is
                // null when all three are empty.
                string? medicalRecordDescription =
                    BuildMedicalRecordDescription(
                        Consultation.ChiefComplaint,
                        Consultation.Symptoms,
                        Consultation.Examination
                    );

                // The medical record mirrors the consultation. Its date and time match the
                // booking, type and title are fixed text, and diagnosis, treatment plan and advice
                // are copied across. Prescription and discharge links stay NULL here.
                await con.ExecuteAsync(
                    @"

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
                    @ConsultationId,
                    NULL,
                    NULL,
                    @DoctorId,
                    @RecordDate,
                    @RecordTime,
                    @RecordType,
                    @Title,
                    @Description,
                    @Diagnosis,
                    @Treatment,
                    @Advice,
                    @CreatedBy,
                    SYSUTCDATETIME()
                );

            ",
                    new
                    {
                        CompanyId =
                            companyId.Value,

                        PatientId =
                            Consultation.PatientId,

                        PatientAdmissionId =
                            Consultation.PatientAdmissionId,

                        ConsultationId =
                            consultationId,

                        DoctorId =
                            Consultation.DoctorId,

                        RecordDate =
                            Consultation.ConsultationDate.Date,

                        RecordTime =
                            Consultation.ConsultationTime,

                        RecordType =
                            "Consultation",

                        Title =
                            "Doctor Consultation",

                        Description =
                            medicalRecordDescription,

                        Diagnosis =
                            Consultation.Diagnosis,

                        Treatment =
                            Consultation.TreatmentPlan,

                        Advice =
                            Consultation.Advice,

                        CreatedBy =
                            userId ?? 0
                    },
                    transaction
                );

                // Only after this commit is the consultation counted as created; the invoice steps
                // below run outside the transaction and cannot undo it.
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                // Rollback is wrapped in its own empty catch so that a rollback failure does not
                // replace the original exception, whose message is shown on the form.
                try
                {
                    await transaction.RollbackAsync();
                }
                catch
                {
                }

                // An empty key makes this a model-level error rather than one tied to a field, so
                // the view shows it in the summary area.
                ModelState.AddModelError(
                    string.Empty,
                    "Unable to create consultation: "
                    + ex.Message
                );

                await LoadDropdownsAsync(
                    con,
                    companyId.Value,
                    Consultation.PatientId > 0
                        ? Consultation.PatientId
                        : null
                );

                return Page();
            }

            // These two flags pick the final success message: invoice skipped for lack of a
            // customer, invoice created, or no invoice because the fee is zero.
            bool billCreated = false;
            bool invoiceSkippedDueToCustomer = false;

            // The fee is read only from an active doctor in the company. A missing row, inactive
            // doctor or NULL fee all give 0, and a zero fee means no invoice is attempted.
            decimal consultationFee =
                await con.ExecuteScalarAsync<decimal?>(
                    @"
                SELECT ConsultationFee
                FROM Doctors
                WHERE DoctorId = @DoctorId
                  AND CompanyId = @CompanyId
                  AND IsActive = 1
                ",
                    new
                    {
                        DoctorId = Consultation.DoctorId,
                        CompanyId = companyId.Value
                    }
                ) ?? 0;

            // The patient's linked customer is the invoice target; NULL or a non-positive id means
            // the patient has no customer link.
            long? customerId =
                await con.ExecuteScalarAsync<long?>(
                    @"
                SELECT CustomerId
                FROM Patients
                WHERE PatientId = @PatientId
                  AND CompanyId = @CompanyId
                ",
                    new
                    {
                        PatientId = Consultation.PatientId,
                        CompanyId = companyId.Value
                    }
                );

            if (consultationFee > 0)
            {
                // With a fee but no customer, the invoice is skipped and a warning is left in
                // TempData for the next page alongside the success message.
                if (!customerId.HasValue || customerId.Value <= 0)
                {
                    invoiceSkippedDueToCustomer = true;

                    TempData["Warning"] =
                        "Consultation created successfully and added to Medical Records, but no invoice was generated because the selected patient is not linked to a Customer.";
                }
                else
                {
                    // Finds the company's reusable "Doctor Consultation" service item. If several
                    // match, ORDER BY ItemId with TOP 1 picks the one with the lowest id.
                    long? consultationItemId =
                        await con.ExecuteScalarAsync<long?>(
                            @"
                        SELECT TOP 1
                            ItemId
                        FROM Items
                        WHERE CompanyId = @CompanyId
                          AND IsActive = 1
                          AND IsDeleted = 0
                          AND ItemType = 'SERVICE'
                          AND ItemName = 'Doctor Consultation'
                        ORDER BY ItemId
                        ",
                            new
                            {
                                CompanyId = companyId.Value
                            }
                        );

                    // First use in a company creates the service item with the current doctor's
                    // fee as its default price. An existing item's price is not changed, because
                    // the invoice is given the fee directly.
                    if (!consultationItemId.HasValue)
                    {
                        consultationItemId =
                            await con.ExecuteScalarAsync<long>(
                                @"

                            INSERT INTO Items
                            (
                                CompanyId,
                                CategoryId,
                                ItemType,
                                SKU,
                                ItemName,
                                Description,
                                UnitOfMeasure,
                                IsActive,
                                CreatedAt,
                                IsDeleted,
                                DefaultPrice,
                                CreatedBy,
                                StockQty,
                                ReOrderLevel,
                                CostPrice,
                                TaxPercent,
                                DiscountPercent,
                                IsQuickItem,
                                IsFoodItem
                            )

                            OUTPUT INSERTED.ItemId

                            VALUES
                            (
                                @CompanyId,
                                NULL,
                                'SERVICE',
                                'CONSULTATION',
                                'Doctor Consultation',
                                'Healthcare Doctor Consultation',
                                'EA',
                                1,
                                SYSUTCDATETIME(),
                                0,
                                @DefaultPrice,
                                @CreatedBy,
                                0,
                                0,
                                0,
                                0,
                                0,
                                0,
                                0
                            )

                            ",
                                new
                                {
                                    CompanyId = companyId.Value,
                                    DefaultPrice = consultationFee,
                                    CreatedBy = userId ?? 0
                                }
                            );
                    }

                    // Called with the found or created item id, the literal 1 and the fee read
                    // above. A throw here is not caught in this handler, while the consultation
                    // and medical record are already committed.
                    await _invoiceService.GenerateHealthcareInvoiceAsync(
                        companyId.Value,
                        Consultation.PatientId,
                        Consultation.PatientAdmissionId,
                        consultationItemId.Value,
                        1,
                        consultationFee,
                        userId ?? 0
                    );

                    billCreated = true;
                }
            }

            // The warning case keeps the plain success text; the TempData warning set earlier
            // explains why no invoice was made.
            if (invoiceSkippedDueToCustomer)
            {
                TempData["Success"] =
                    "Consultation created successfully and added to Medical Records.";
            }
            else if (billCreated)
            {
                TempData["Success"] =
                    "Consultation created successfully, added to Medical Records, and invoice generated.";
            }
            else
            {
                TempData["Success"] =
                    "Consultation created successfully and added to Medical Records.";
            }

            // Redirect after a successful POST, so refreshing the index page does not resubmit the
            // form; TempData carries the messages across the redirect.
            return RedirectToPage("Index");
        }

        /// <summary>
        /// Builds labelled sections separated by a blank line and skips empty inputs. For example,
        /// complaint "Fever", no symptoms and examination "Temp high" give "Chief
        /// Complaint:\nFever\n\nExamination:\nTemp high".
        /// </summary>
        private static string? BuildMedicalRecordDescription(
            string? chiefComplaint,
            string? symptoms,
            string? examination)
        {
            var parts = new List<string>();

            if (
                !string.IsNullOrWhiteSpace(chiefComplaint)
            )
            {
                parts.Add(
                    "Chief Complaint:\n"
                    + chiefComplaint
                );
            }

            if (
                !string.IsNullOrWhiteSpace(symptoms)
            )
            {
                parts.Add(
                    "Symptoms:\n"
                    + symptoms
                );
            }

            if (
                !string.IsNullOrWhiteSpace(examination)
            )
            {
                parts.Add(
                    "Examination:\n"
                    + examination
                );
            }

            // Returning null instead of an empty string stores NULL in the Description column when
            // all three inputs are blank.
            if (parts.Count == 0)
            {
                return null;
            }

            return string.Join(
                "\n\n",
                parts
            );
        }

        /// <summary>
        /// Named page handler, reached as the CurrentAdmission handler on GET. It lets the form
        /// fetch a patient's active admission after a patient is picked, and returns JSON null for
        /// every refusal rather than a redirect.
        /// </summary>
        public async Task<JsonResult> OnGetCurrentAdmissionAsync(
    long patientId)
        {
            var companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId"
                );

            // A missing company or a non-positive patient id returns null before the permission
            // check or any database work.
            if (
                companyId == null
                ||
                patientId <= 0
            )
            {
                return new JsonResult(null);
            }

            bool permission = await _permissionService
                .HasPermission(
                    HttpContext,
                    "CONSULTATION_CREATE"
                );

            if (!permission)
            {
                return new JsonResult(null);
            }

            var connectionString =
                _config.GetConnectionString(
                    "B2BDB"
                );

            // Unlike the other handlers, this one fails with an explicit exception when the
            // connection string is missing, instead of passing null to SqlConnection.
            if (
                string.IsNullOrWhiteSpace(
                    connectionString
                )
            )
            {
                throw new InvalidOperationException(
                    "B2BDB connection string was not found."
                );
            }

            await using var con =
                new SqlConnection(
                    connectionString
                );

            await con.OpenAsync();

            // Picks the most recent 'Admitted' admission of the patient in the company. It orders
            // by date, then time, then id, so two admissions on the same day resolve to the later
            // time. The join also requires the patient to be in the same company.
            var admission =
                await con.QueryFirstOrDefaultAsync(
                    @"
        SELECT TOP 1

            A.PatientAdmissionId,
            A.PatientAdmissionNo,
            A.PatientId,
            A.AdmissionDate,
            A.AdmissionTime,
            A.Status,

            P.PatientCode,
            P.FirstName,
            P.LastName

        FROM PatientAdmissions A

        INNER JOIN Patients P
            ON P.PatientId = A.PatientId
            AND P.CompanyId = A.CompanyId

        WHERE A.CompanyId = @CompanyId
          AND A.PatientId = @PatientId
          AND A.Status = 'Admitted'

        ORDER BY
            A.AdmissionDate DESC,
            A.AdmissionTime DESC,
            A.PatientAdmissionId DESC;
        ",
                    new
                    {
                        CompanyId =
                            companyId.Value,

                        PatientId =
                            patientId
                    }
                );

            if (admission == null)
            {
                return new JsonResult(null);
            }

            // Dynamic row values are cast to concrete types so the serializer sees typed members;
            // the camelCase property names are written out here and do not rely on serializer
            // naming settings.
            return new JsonResult(new
            {
                patientAdmissionId =
                    (long)admission.PatientAdmissionId,

                patientAdmissionNo =
                    (string)admission.PatientAdmissionNo,

                patientId =
                    (long)admission.PatientId,

                status =
                    (string)admission.Status,

                displayText =
                    $"{admission.PatientAdmissionNo} - " +
                    $"{admission.PatientCode} - " +
                    $"{admission.FirstName} " +
                    $"{admission.LastName}".Trim() +
                    $" ({admission.Status})"
            });
        }

        /// <summary>
        /// Rebuilds all three option lists on the given open connection. The connection is owned
        /// and disposed by the caller. Admissions is looked up only when a positive patientId is
        /// passed.
        /// </summary>
        private async Task LoadDropdownsAsync(
            SqlConnection con,
            long companyId,
            long? patientId = null)
        {
            // Active patients only, newest id first, so recently registered patients appear at the
            // top of the list.
            var patients =
                await con.QueryAsync<PatientOption>(
                    @"
                SELECT
                    PatientId,
                    PatientCode,
                    FirstName,
                    LastName
                FROM Patients
                WHERE CompanyId = @CompanyId
                  AND IsActive = 1
                ORDER BY
                    PatientId desc
                ",
                    new
                    {
                        CompanyId = companyId
                    }
                );

            // Option text is code, first name and trimmed last name. A null last name leaves a
            // trailing space, for example "P-12 - Ana ".
            Patients =
                patients.Select(p =>
                    new SelectListItem
                    {
                        Value =
                            p.PatientId.ToString(),

                        Text =
                            $"{p.PatientCode} - " +
                            $"{p.FirstName} " +
                            $"{(p.LastName ?? "").Trim()}"
                    }
                ).ToList();

            // Reset on every call so an admission from an earlier render cannot linger after the
            // patient changes.
            Admissions =
                new List<SelectListItem>();

            if (
                patientId.HasValue
                &&
                patientId.Value > 0
            )
            {
                // Same 'Admitted' filter as the POST ownership check, so the single option offered
                // here passes that check while the admission stays admitted. Ties on date are
                // broken by id, highest first.
                var admission =
                    await con.QueryFirstOrDefaultAsync<AdmissionOption>(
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

                WHERE A.CompanyId = @CompanyId

                  AND A.PatientId = @PatientId

                  AND A.Status = 'Admitted'

                ORDER BY

                    A.AdmissionDate DESC,

                    A.PatientAdmissionId DESC
            ",
                        new
                        {
                            CompanyId =
                                companyId,

                            PatientId =
                                patientId.Value
                        }
                    );

                if (admission != null)
                {
                    Admissions.Add(
                        new SelectListItem
                        {
                            Value =
                                admission.PatientAdmissionId.ToString(),

                            Text =
                                $"{admission.PatientAdmissionNo} - " +
                                $"{admission.PatientCode} - " +
                                $"{admission.FirstName} " +
                                $"{(admission.LastName ?? "").Trim()} " +
                                $"({admission.Status})"
                        }
                    );
                }
            }

            // Active doctors of the company, alphabetical by name; inactive doctors cannot be
            // picked even though they may remain on older consultations.
            var doctors =
                await con.QueryAsync<DoctorOption>(
                    @"
                SELECT
                    DoctorId,
                    DoctorName,
                    Specialization
                FROM Doctors
                WHERE CompanyId = @CompanyId
                  AND IsActive = 1
                ORDER BY
                    DoctorName
                ",
                    new
                    {
                        CompanyId = companyId
                    }
                );

            // The specialization is appended only when present. For example, "Dr Lee - Cardiology"
            // when it is present and just "Dr Lee" when it is blank.
            Doctors =
                doctors.Select(d =>
                    new SelectListItem
                    {
                        Value =
                            d.DoctorId.ToString(),

                        Text =
                            string.IsNullOrWhiteSpace(
                                d.Specialization
                            )
                            ?
                            d.DoctorName
                            :
                            $"{d.DoctorName} - {d.Specialization}"
                    }
                ).ToList();
        }

        /// <summary>
        /// Dapper maps the patient query's columns onto these properties by name. LastName is
        /// nullable because the label code allows for a missing value.
        /// </summary>
        private class PatientOption
        {
            public long PatientId { get; set; }

            public string PatientCode { get; set; } = "";

            public string FirstName { get; set; } = "";

            public string? LastName { get; set; }
        }

        /// <summary>
        /// Row shape for the admission option. The columns come from both the admission and its
        /// patient through the join.
        /// </summary>
        private class AdmissionOption
        {
            public long PatientAdmissionId { get; set; }

            public string PatientAdmissionNo { get; set; } = "";

            public long PatientId { get; set; }

            public string PatientCode { get; set; } = "";

            public string FirstName { get; set; } = "";

            public string? LastName { get; set; }

            public DateTime AdmissionDate { get; set; }

            public string Status { get; set; } = "";
        }

        /// <summary>
        /// Row shape for the doctor option; a null Specialization selects the name-only label.
        /// </summary>
        private class DoctorOption
        {
            public long DoctorId { get; set; }

            public string DoctorName { get; set; } = "";

            public string? Specialization { get; set; }
        }

        /// <summary>
        /// Posted form model. Attribute validation runs during model binding, and OnPostAsync then
        /// repeats these rules on trimmed values and adds date, time and database checks that
        /// attributes cannot express.
        /// </summary>
        public class ConsultationInputModel
        {
            public long? CompanyId { get; set; }

            [Required]
            public long PatientId { get; set; }

            /// <summary>
            /// Nullable because an admission is optional; null, or any value not above zero, skips
            /// the admission check in OnPostAsync.
            /// </summary>
            public long? PatientAdmissionId { get; set; }

            [Required]
            public long DoctorId { get; set; }

            [Required]
            public DateTime ConsultationDate { get; set; }

            /// <summary>
            /// Holds only a time of day; OnPostAsync accepts values from zero up to, but not
            /// including, one day.
            /// </summary>
            [Required]
            public TimeSpan ConsultationTime { get; set; }

            [Required(
                ErrorMessage =
                "Chief complaint is required."
            )]
            [StringLength(
                500,
                ErrorMessage =
                "Chief complaint cannot exceed 500 characters."
            )]
            public string? ChiefComplaint { get; set; }

            [StringLength(
                500,
                ErrorMessage =
                "Symptoms cannot exceed 500 characters."
            )]
            public string? Symptoms { get; set; }

            [StringLength(
                500,
                ErrorMessage =
                "Examination cannot exceed 500 characters."
            )]
            public string? Examination { get; set; }

            [StringLength(
                500,
                ErrorMessage =
                "Diagnosis cannot exceed 500 characters."
            )]
            public string? Diagnosis { get; set; }

            [StringLength(
                500,
                ErrorMessage =
                "Treatment plan cannot exceed 500 characters."
            )]
            public string? TreatmentPlan { get; set; }

            [StringLength(
                500,
                ErrorMessage =
                "Advice cannot exceed 500 characters."
            )]
            public string? Advice { get; set; }

            [StringLength(
                500,
                ErrorMessage =
                "Notes cannot exceed 500 characters."
            )]
            public string? Notes { get; set; }

            /// <summary>
            /// Defaults to Scheduled, and OnPostAsync overwrites it with Scheduled before saving,
            /// so a posted value never reaches the database.
            /// </summary>
            [Required]
            public string Status { get; set; } =
                "Scheduled";
        }
    }
}
