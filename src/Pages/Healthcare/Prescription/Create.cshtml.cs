/*
 * Runs the page that creates a prescription for a patient of the session's company. The GET
 * handler checks the company session and the PRESCRIPTION_CREATE permission, presets the form and
 * fills the select lists. The POST handler repeats those checks and validates the input in memory.
 * It then uses one SQL transaction to re-check the patient, doctor, admission and medicines
 * against the company, reject a duplicate, allocate the next RX number, and write the
 * prescription, its detail rows and a medical record entry. After the commit it tries medicine
 * billing through InvoiceService on separate connections. Every path that redisplays the form
 * calls LoadDropdownsAsync first, and a JSON handler looks up the patient's current admission.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Healthcare.Prescription
{
    /// <summary>
    /// Page model whose handlers each open their own SqlConnection from the "B2BDB" connection
    /// string; no connection is kept between requests.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string that every query on this page uses.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Checks the PRESCRIPTION_CREATE permission against the current HttpContext in both the
        /// GET and POST handlers.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Used only after the prescription transaction has committed, to raise one invoice call
        /// per billable medicine.
        /// </summary>
        private readonly InvoiceService _invoiceService;
        /// <summary>
        /// The three services arrive through constructor injection and are only stored here.
        /// </summary>
        public CreateModel(IConfiguration config, PermissionService permissionService, InvoiceService invoiceService)
        {
            _config = config;
            _permissionService = permissionService;
            _invoiceService = invoiceService;
        }
        /// <summary>
        /// Bound from the posted form on POST only, because BindProperty does not bind GET requests
        /// unless SupportsGet is set; on GET it is a fresh instance.
        /// </summary>
        [BindProperty]
        public PrescriptionInputModel Prescription { get; set; } = new PrescriptionInputModel();

        /// <summary>
        /// Options for the patient select, rebuilt by LoadDropdownsAsync on every render.
        /// </summary>
        public IEnumerable<SelectListItem> Patients { get; set; }
            = new List<SelectListItem>();

        /// <summary>
        /// Always set to an empty list by LoadDropdownsAsync, so the page gets no admission options
        /// from the server-side lists.
        /// </summary>
        public IEnumerable<SelectListItem> Admissions { get; set; }
            = new List<SelectListItem>();

        public IEnumerable<SelectListItem> Doctors { get; set; }
            = new List<SelectListItem>();

        /// <summary>
        /// Options for each medicine row, limited to active, non-deleted items of the company.
        /// </summary>
        public IEnumerable<SelectListItem> Medicines { get; set; }
            = new List<SelectListItem>();

        /// <summary>
        /// Prepares an empty prescription form: the session must hold a CompanyId, otherwise the
        /// user goes to Login, and the permission must pass, otherwise AccessDenied.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // The company id is an int stored in session and is passed as the company filter to
            // every query the page runs.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var canCreatePrescription =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PRESCRIPTION_CREATE"
                );

            if (!canCreatePrescription)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Defaults the date to today so the POST check that rejects past dates passes on an
            // untouched form.
            Prescription.PrescriptionDate = DateTime.Today;

            // Defaults the time to five minutes ahead, because POST rejects a time for today that
            // is not later than the current time. If the form loads at 10:00, it shows 10:05, and
            // a post at 10:06 with that value is rejected.
            Prescription.PrescriptionTime =
                DateTime.Now
                    .AddMinutes(5)
                    .TimeOfDay;

            // Preset only for display; POST overwrites Status with "Active" whatever is posted.
            Prescription.Status = "Active";

            await LoadDropdownsAsync(companyId.Value);

            // On GET the Medicines list starts empty, so one row with quantity 1 is added to give
            // the form a first medicine line.
            if (Prescription.Medicines.Count == 0)
            {
                Prescription.Medicines.Add(
                    new MedicineInputModel
                    {
                        Quantity = 1
                    }
                );
            }

            return Page();
        }

        /// <summary>
        /// Validates and saves a prescription. Order of work: session and permission checks,
        /// in-memory validation, database checks inside a transaction, inserts, commit, then
        /// billing outside the transaction.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            // UserId may be null; it is written as-is to Prescriptions.CreatedBy, as 0 to
            // MedicalRecords.CreatedBy, and as 1 to the invoice service.
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var canCreatePrescription =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PRESCRIPTION_CREATE"
                );

            if (!canCreatePrescription)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Drops medicine rows without a selected item before any validation, so blank form
            // rows are neither reported nor saved, and an all-blank list fails the "at least one
            // medicine" check.
            Prescription.Medicines =
                Prescription.Medicines
                    .Where(x => x.ItemId.HasValue &&
                                x.ItemId.Value > 0)
                    .ToList();

            #region Validation

            // PatientId and DoctorId are non-nullable longs, so an unselected option binds to 0
            // and is caught by the less-than-or-equal-to-zero test.
            if (Prescription.PatientId <= 0)
            {
                ModelState.AddModelError(
                    nameof(Prescription.PatientId),
                    "Please select a patient."
                );
            }

            if (Prescription.DoctorId <= 0)
            {
                ModelState.AddModelError(
                    nameof(Prescription.DoctorId),
                    "Please select a doctor."
                );
            }

            // An unparsable or missing date binds to DateTime's default value and is reported as
            // required.
            if (Prescription.PrescriptionDate
                == default(DateTime))
            {
                ModelState.AddModelError(
                    nameof(Prescription.PrescriptionDate),
                    "Prescription date is required."
                );
            }

            // The default TimeSpan is 00:00, so a time of exactly midnight is reported as missing,
            // the same as an empty field.
            if (Prescription.PrescriptionTime
                == default(TimeSpan))
            {
                ModelState.AddModelError(
                    nameof(Prescription.PrescriptionTime),
                    "Prescription time is required."
                );
            }

            // Compares dates only, using the server's local clock: any earlier day fails, while
            // today and later days pass this step.
            if (Prescription.PrescriptionDate
                != default(DateTime))
            {
                var selectedDate =
                    Prescription.PrescriptionDate.Date;

                var systemToday =
                    DateTime.Today;

                if (selectedDate < systemToday)
                {
                    ModelState.AddModelError(
                        nameof(Prescription.PrescriptionDate),
                        "Prescription date cannot be in the past."
                    );
                }

                // For today's date the time must be strictly after the server's current time of
                // day. At 14:30, a time of 14:30 fails and 14:31 passes, while future dates accept
                // any non-zero time.
                if (selectedDate == systemToday &&
                    Prescription.PrescriptionTime != default(TimeSpan))
                {
                    if (Prescription.PrescriptionTime
                        <= DateTime.Now.TimeOfDay)
                    {
                        ModelState.AddModelError(
                            nameof(Prescription.PrescriptionTime),
                            "For today's prescription, the time must be in the future."
                        );
                    }
                }
            }

            // Runs after the blank-row filter, so this fires when no row had an item selected.
            if (Prescription.Medicines.Count == 0)
            {
                ModelState.AddModelError(
                    nameof(Prescription.Medicines),
                    "Please add at least one medicine."
                );
            }

            // Errors use keys shaped "Prescription.Medicines[i].Field" so each message attaches to
            // the indexed input of that row.
            for (int i = 0; i < Prescription.Medicines.Count; i++)
            {
                var medicine =
                    Prescription.Medicines[i];

                if (medicine.ItemId == null ||
                    medicine.ItemId.Value <= 0)
                {
                    ModelState.AddModelError(
                        $"Prescription.Medicines[{i}].ItemId",
                        "Please select a medicine."
                    );
                }

                // Quantity must lie in the range above 0 up to 999.99 inclusive; for example, 0
                // and 1000 each add an error, and 999.99 passes.
                if (medicine.Quantity <= 0)
                {
                    ModelState.AddModelError(
                        $"Prescription.Medicines[{i}].Quantity",
                        "Medicine quantity must be greater than zero."
                    );
                }

                // The upper limit is checked separately, so a single quantity can collect at most
                // one of the two range errors because they cannot both be true.
                if (medicine.Quantity > 999.99m)
                {
                    ModelState.AddModelError(
                        $"Prescription.Medicines[{i}].Quantity",
                        "Medicine quantity cannot exceed 999.99."
                    );
                }

                // Dose and Duration are limited to 20 characters here and Frequency to 200, in
                // addition to the StringLength attributes on the input model; whitespace-only
                // values skip the length test.
                if (!string.IsNullOrWhiteSpace(medicine.Dose) &&
                    medicine.Dose.Length > 20)
                {
                    ModelState.AddModelError(
                        $"Prescription.Medicines[{i}].Dose",
                        "Dose cannot exceed 20 characters."
                    );
                }

                if (!string.IsNullOrWhiteSpace(medicine.Frequency) &&
                    medicine.Frequency.Length > 200)
                {
                    ModelState.AddModelError(
                        $"Prescription.Medicines[{i}].Frequency",
                        "Frequency cannot exceed 200 characters."
                    );
                }

                if (!string.IsNullOrWhiteSpace(medicine.Duration) &&
                    medicine.Duration.Length > 20)
                {
                    ModelState.AddModelError(
                        $"Prescription.Medicines[{i}].Duration",
                        "Duration cannot exceed 20 characters."
                    );
                }
            }

            // Diagnosis, Advice and Notes share a 500-character limit, mirroring their
            // StringLength attributes.
            if (!string.IsNullOrWhiteSpace(Prescription.Diagnosis) &&
                Prescription.Diagnosis.Length > 500)
            {
                ModelState.AddModelError(
                    nameof(Prescription.Diagnosis),
                    "Diagnosis cannot exceed 500 characters."
                );
            }

            if (!string.IsNullOrWhiteSpace(Prescription.Advice) &&
                Prescription.Advice.Length > 500)
            {
                ModelState.AddModelError(
                    nameof(Prescription.Advice),
                    "Advice cannot exceed 500 characters."
                );
            }

            if (!string.IsNullOrWhiteSpace(Prescription.Notes) &&
                Prescription.Notes.Length > 500)
            {
                ModelState.AddModelError(
                    nameof(Prescription.Notes),
                    "Notes cannot exceed 500 characters."
                );
            }

            // Status is forced to "Active" before saving, so a posted Status value never reaches
            // the database.
            Prescription.Status = "Active";

            #endregion

            // Any in-memory error stops here before a connection is opened; the dropdowns are
            // reloaded because they are not posted back.
            if (!ModelState.IsValid)
            {
                await LoadDropdownsAsync(companyId.Value);
                return Page();
            }

            // This connection and the transaction below cover every check and insert up to the
            // commit; billing later uses separate connections.
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB")
                );

            await con.OpenAsync();

            // Each database check that fails rolls this transaction back, reloads the dropdowns
            // and redisplays the form with the error.
            using var tran =
                await con.BeginTransactionAsync();

            try
            {
                #region Validate Patient

                // SELECT TOP 1 1 returns 1 when a matching row exists and no row otherwise, which
                // ExecuteScalar turns into null; the same pattern is used for every existence
                // check here.
                var validPatientId =
                    await con.ExecuteScalarAsync<int?>(
                        @"
SELECT TOP 1 1
FROM Patients
WHERE
    PatientId = @PatientId
    AND CompanyId = @CompanyId
    AND IsActive = 1;
",
                        new
                        {
                            PatientId = Prescription.PatientId,
                            CompanyId = companyId.Value
                        },
                        tran
                    );

                // The patient must belong to the session company and be active, so a posted id
                // from another company is rejected even if it exists.
                if (validPatientId == null)
                {
                    ModelState.AddModelError(
                        nameof(Prescription.PatientId),
                        "Selected patient is invalid, inactive, or does not belong to this company."
                    );

                    await tran.RollbackAsync();
                    await LoadDropdownsAsync(companyId.Value);

                    return Page();
                }

                #endregion

                #region Validate Doctor

                var validDoctorId =
                    await con.ExecuteScalarAsync<int?>(
                        @"
SELECT TOP 1 1
FROM Doctors
WHERE
    DoctorId = @DoctorId
    AND CompanyId = @CompanyId
    AND IsActive = 1;
",
                        new
                        {
                            DoctorId = Prescription.DoctorId,
                            CompanyId = companyId.Value
                        },
                        tran
                    );

                if (validDoctorId == null)
                {
                    ModelState.AddModelError(
                        nameof(Prescription.DoctorId),
                        "Selected doctor is invalid, inactive, or does not belong to this company."
                    );

                    await tran.RollbackAsync();
                    await LoadDropdownsAsync(companyId.Value);

                    return Page();
                }

                #endregion

                #region Validate Admission

                // The admission is optional; when given it must belong to both the selected
                // patient and the company, and no admission status is checked here.
                if (Prescription.PatientAdmissionId.HasValue &&
                    Prescription.PatientAdmissionId.Value > 0)
                {
                    var validAdmissionId =
                        await con.ExecuteScalarAsync<int?>(
                            @"
SELECT TOP 1 1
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
                            tran
                        );

                    if (validAdmissionId == null)
                    {
                        ModelState.AddModelError(
                            nameof(Prescription.PatientAdmissionId),
                            "Selected admission does not belong to the selected patient."
                        );

                        await tran.RollbackAsync();
                        await LoadDropdownsAsync(companyId.Value);

                        return Page();
                    }
                }

                #endregion

                #region Duplicate Prevention

                // Treats an existing prescription with the same company, patient, doctor, date and
                // time as a duplicate unless it is cancelled; a NULL status counts as not
                // cancelled because ISNULL maps it to an empty string.
                var duplicatePrescriptionId =
                    await con.ExecuteScalarAsync<int?>(
                        @"
SELECT TOP 1 1
FROM Prescriptions
WHERE
    CompanyId = @CompanyId
    AND PatientId = @PatientId
    AND DoctorId = @DoctorId
    AND PrescriptionDate = @PrescriptionDate
    AND PrescriptionTime = @PrescriptionTime
    AND ISNULL(Status, '') <> 'Cancelled';
",
                        new
                        {
                            CompanyId = companyId.Value,
                            PatientId = Prescription.PatientId,
                            DoctorId = Prescription.DoctorId,
                            PrescriptionDate =
                                Prescription.PrescriptionDate.Date,
                            PrescriptionTime =
                                Prescription.PrescriptionTime
                        },
                        tran
                    );

                if (duplicatePrescriptionId != null)
                {
                    ModelState.AddModelError(
                        "",
                        "Another prescription already exists for this patient, doctor, date and time."
                    );

                    await tran.RollbackAsync();
                    await LoadDropdownsAsync(companyId.Value);

                    return Page();
                }

                #endregion

                #region Validate Medicines

                // Each selected item must be an active, non-deleted item of the company; the first
                // failure rolls back and reports a single general error.
                foreach (var item in Prescription.Medicines)
                {
                    if (item.ItemId == null ||
                        item.ItemId.Value <= 0)
                    {
                        continue;
                    }

                    var validMedicineId =
                        await con.ExecuteScalarAsync<int?>(
                            @"
SELECT TOP 1 1
FROM Items
WHERE
    ItemId = @ItemId
    AND CompanyId = @CompanyId
    AND IsActive = 1
    AND IsDeleted = 0;
",
                            new
                            {
                                ItemId = item.ItemId.Value,
                                CompanyId = companyId.Value
                            },
                            tran
                        );

                    if (validMedicineId == null)
                    {
                        ModelState.AddModelError(
                            "",
                            "One or more selected medicines are invalid, inactive, deleted, or do not belong to this company."
                        );

                        await tran.RollbackAsync();
                        await LoadDropdownsAsync(companyId.Value);

                        return Page();
                    }
                }

                #endregion

                #region Prescription No

                // Strips "RX" from each number of the company, converts the rest to an integer,
                // and adds 1 to the maximum. Values that do not convert become NULL and are
                // ignored by MAX, and no rows gives 0 + 1 = 1. UPDLOCK with HOLDLOCK keeps the
                // read range locked until the transaction ends, so the same read from another
                // transaction for the company waits.
                var prescriptionCounter =
                    await con.ExecuteScalarAsync<int>(
                        @"
SELECT
    ISNULL(
        MAX(
            TRY_CONVERT(
                INT,
                REPLACE(PrescriptionNo, 'RX', '')
            )
        ),
        0
    ) + 1
FROM Prescriptions WITH (UPDLOCK, HOLDLOCK)
WHERE CompanyId = @CompanyId;
",
                        new
                        {
                            CompanyId = companyId.Value
                        },
                        tran
                    );

                // Pads the counter to nine digits: counter 42 gives "RX000000042", and the first
                // prescription gets "RX000000001".
                var prescriptionNo =
                    "RX" + prescriptionCounter.ToString("D9");

                #endregion

                #region Prescription Insert

                // OUTPUT INSERTED.PrescriptionId returns the new identity, which the detail rows
                // and the medical record both reference; only the date part of PrescriptionDate is
                // stored.
                var prescriptionId =
                    await con.ExecuteScalarAsync<long>(
                        @"
INSERT INTO Prescriptions
(
    CompanyId,
    PrescriptionNo,
    PatientId,
    PatientAdmissionId,
    DoctorId,
    PrescriptionDate,
    PrescriptionTime,
    Diagnosis,
    Status,
    CreatedBy,
    CreatedAt
)
OUTPUT INSERTED.PrescriptionId
VALUES
(
    @CompanyId,
    @PrescriptionNo,
    @PatientId,
    @PatientAdmissionId,
    @DoctorId,
    @PrescriptionDate,
    @PrescriptionTime,
    @Diagnosis,
    @Status,
    @CreatedBy,
    SYSUTCDATETIME()
);
",
                        new
                        {
                            CompanyId = companyId.Value,
                            PrescriptionNo = prescriptionNo,
                            PatientId = Prescription.PatientId,
                            PatientAdmissionId = Prescription.PatientAdmissionId,
                            DoctorId = Prescription.DoctorId,
                            PrescriptionDate = Prescription.PrescriptionDate.Date,
                            PrescriptionTime = Prescription.PrescriptionTime,
                            Diagnosis = Prescription.Diagnosis,
                            Status = Prescription.Status,
                            CreatedBy = userId
                        },
                        tran
                    );

                #endregion

                #region Prescription Details Insert

                // One detail row per remaining medicine; every item here has an ItemId because of
                // the filter at the start of the POST, which the null-forgiving operator relies
                // on.
                foreach (var item in Prescription.Medicines)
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
    Quantity
)
VALUES
(
    @PrescriptionId,
    @ItemId,
    @Dose,
    @Frequency,
    @Duration,
    @Quantity
);
",
                        new
                        {
                            PrescriptionId = prescriptionId,
                            ItemId = item.ItemId!.Value,
                            item.Dose,
                            item.Frequency,
                            item.Duration,
                            item.Quantity
                        },
                        tran
                    );
                }

                #endregion

                #region Medical Timeline

                // Builds the Treatment text for the medical record, one line per medicine, such as
                // "ItemName | Dose: 500mg | Frequency: twice daily | Qty: 10", with empty parts
                // left out.
                var treatmentParts = new List<string>();

                foreach (var item in Prescription.Medicines)
                {
                    if (item.ItemId == null ||
                        item.ItemId.Value <= 0)
                    {
                        continue;
                    }

                    // Reads the item name again within the same transaction; an item not found
                    // here is silently left out of the treatment text.
                    var medicine =
                        await con.QueryFirstOrDefaultAsync<dynamic>(
                            @"
            SELECT
                ItemName,
                SKU,
                UnitOfMeasure
            FROM Items
            WHERE ItemId = @ItemId
              AND CompanyId = @CompanyId
              AND IsActive = 1
              AND IsDeleted = 0;
            ",
                            new
                            {
                                ItemId = item.ItemId.Value,
                                CompanyId = companyId.Value
                            },
                            tran
                        );

                    // The result is dynamic, so ItemName is resolved at run time from the returned
                    // column name.
                    if (medicine != null)
                    {
                        var parts =
                            $"{medicine.ItemName}";

                        if (!string.IsNullOrWhiteSpace(item.Dose))
                        {
                            parts += $" | Dose: {item.Dose}";
                        }

                        if (!string.IsNullOrWhiteSpace(item.Frequency))
                        {
                            parts += $" | Frequency: {item.Frequency}";
                        }

                        if (!string.IsNullOrWhiteSpace(item.Duration))
                        {
                            parts += $" | Duration: {item.Duration}";
                        }

                        parts += $" | Qty: {item.Quantity}";

                        treatmentParts.Add(parts);
                    }
                }

                // Lines are joined with Environment.NewLine; with no lines the Treatment column is
                // written as NULL.
                var recordTreatment =
                    treatmentParts.Count > 0
                        ? string.Join(Environment.NewLine, treatmentParts)
                        : null;

                // Notes are saved only here: they are appended after a blank line and a "Notes:"
                // heading, and are not written to the Prescriptions row.
                var recordDescription =
                    "Prescription created for the patient.";

                if (!string.IsNullOrWhiteSpace(Prescription.Notes))
                {
                    recordDescription +=
                        Environment.NewLine +
                        Environment.NewLine +
                        "Notes:" +
                        Environment.NewLine +
                        Prescription.Notes;
                }

                // Adds a timeline entry of type "Prescription" linked to the new prescription,
                // with ConsultationId and DischargeId NULL; Advice, like Notes, is stored only in
                // this record.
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
        NULL,
        @PrescriptionId,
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
                CompanyId = companyId.Value,
                PatientId = Prescription.PatientId,
                PatientAdmissionId = Prescription.PatientAdmissionId,
                PrescriptionId = prescriptionId,
                DoctorId = Prescription.DoctorId,
                RecordDate = Prescription.PrescriptionDate.Date,
                RecordTime = Prescription.PrescriptionTime,
                RecordType = "Prescription",
                Title = "Prescription",
                Description = recordDescription,
                Diagnosis = Prescription.Diagnosis,
                Treatment = recordTreatment,
                Advice = Prescription.Advice,
                CreatedBy = userId.GetValueOrDefault()
            },
            tran
                );

                #endregion

                // Commits the prescription, its details and the medical record together; nothing
                // after this point can undo them.
                await tran.CommitAsync();

                #region Medicine Billing

                // These two flags and any Warning written to TempData decide which message the
                // Index page receives.
                bool invoiceGenerated = false;
                bool billingSkipped = false;

                long? customerId = null;

                // A separate connection outside the committed transaction reads the patient's
                // linked customer; this lookup does not filter on IsActive.
                await using (var billingCon =
                    new SqlConnection(
                        _config.GetConnectionString("B2BDB")))
                {
                    await billingCon.OpenAsync();

                    customerId =
                        await billingCon.ExecuteScalarAsync<long?>(
                            @"
SELECT CustomerId
FROM Patients
WHERE
    PatientId = @PatientId
    AND CompanyId = @CompanyId;
",
                            new
                            {
                                PatientId =
                                    Prescription.PatientId,
                                CompanyId =
                                    companyId.Value
                            }
                        );
                }

                // Without a linked customer id above zero, billing is skipped entirely and only a
                // warning is set.
                if (customerId == null || customerId.Value <= 0)
                {
                    billingSkipped = true;
                }
                else
                {
                    try
                    {
                        // Runs one price lookup and at most one invoice call per medicine; an
                        // exception ends the loop, so later medicines are not billed.
                        foreach (var medicine in Prescription.Medicines)
                        {
                            if (medicine.ItemId == null ||
                                medicine.ItemId.Value <= 0 ||
                                medicine.Quantity <= 0)
                            {
                                continue;
                            }

                            // Each medicine opens and disposes its own connection for the price
                            // lookup.
                            decimal unitPrice;

                            await using (var billingCon =
                                new SqlConnection(
                                    _config.GetConnectionString("B2BDB")))
                            {
                                await billingCon.OpenAsync();

                                unitPrice =
                                    await billingCon.ExecuteScalarAsync<decimal>(
                                        @"
SELECT ISNULL(DefaultPrice, 0)
FROM Items
WHERE
    ItemId = @ItemId
    AND CompanyId = @CompanyId
    AND IsActive = 1
    AND IsDeleted = 0;
",
                                        new
                                        {
                                            ItemId = medicine.ItemId.Value,
                                            CompanyId = companyId.Value
                                        }
                                    );
                            }

                            // A DefaultPrice of NULL becomes 0 through ISNULL, and any price of
                            // zero or below leaves that medicine unbilled without a message.
                            if (unitPrice <= 0)
                            {
                                continue;
                            }

                            // Falls back to user id 1 when the session holds no UserId.
                            var generatedInvoiceId =
                                await _invoiceService.GenerateHealthcareInvoiceAsync(
                                    companyId.Value,
                                    Prescription.PatientId,
                                    Prescription.PatientAdmissionId,
                                    medicine.ItemId.Value,
                                    medicine.Quantity,
                                    unitPrice,
                                    userId.GetValueOrDefault(1)
                                );

                            // A single positive invoice id is enough to report that billing
                            // produced an invoice.
                            if (generatedInvoiceId > 0)
                            {
                                invoiceGenerated = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is shown; the prescription stays saved
                        // because the transaction has already committed.
                        TempData["Warning"] =
                            "Prescription created successfully, but medicine billing could not be generated: " +
                            ex.Message;
                    }
                }

                // The skipped-billing warning takes priority; if an invoice was generated before
                // an exception, both Success and the earlier Warning are set.
                if (billingSkipped)
                {
                    TempData["Warning"] =
                        "Prescription created successfully, but medicine billing was skipped because this patient is not linked to a customer.";
                }
                else if (invoiceGenerated)
                {
                    TempData["Success"] =
                        "Prescription created successfully and medicine invoice generated.";
                }
                else if (string.IsNullOrWhiteSpace(TempData["Warning"]?.ToString()))
                {
                    // Plain success is set only when billing neither skipped, generated an
                    // invoice, nor left a warning, for example when every price was zero.
                    TempData["Success"] =
                        "Prescription created successfully.";
                }

                #endregion

                // Redirects after a successful save so that refreshing the browser does not repost
                // the form.
                return RedirectToPage("Index");
            }
            catch (Exception ex)
            {
                // If the exception happens after the commit, this rollback throws and is ignored,
                // and the committed rows remain while the form shows the error.
                try
                {
                    await tran.RollbackAsync();
                }
                catch
                {
                    // Transaction may already be completed or disposed.
                    // Ignore secondary rollback failure so the original creation error is shown.
                }

                // The exception text is appended to the model-level error shown on the redisplayed
                // form.
                ModelState.AddModelError(
                    "",
                    "Unable to create prescription: " + ex.Message
                );

                await LoadDropdownsAsync(companyId.Value);
                return Page();
            }
        }

        /// <summary>
        /// Handler for requests with handler=CurrentAdmission and a patientId. It returns JSON with
        /// success and found flags and, when found, the admission id and a display text of
        /// admission number, " - ", and patient name.
        /// </summary>
        public async Task<IActionResult> OnGetCurrentAdmissionAsync(
            long patientId)
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return new JsonResult(new
                {
                    success = false,
                    found = false,
                    message = "Company session expired."
                });
            }

            // A missing or non-positive patient id is a normal "not found" result, not an error.
            if (patientId <= 0)
            {
                return new JsonResult(new
                {
                    success = true,
                    found = false
                });
            }

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB")
                );

            await con.OpenAsync();

            // Picks the newest admission, ordered by date, then time, then id, whose trimmed,
            // upper-cased status is one of four open states, for an active patient of the company.
            // The name skips blank middle and last names, so a patient with only a first name
            // shows just that name.
            var admission =
                await con.QueryFirstOrDefaultAsync<AdmissionDropdownModel>(
                    @"
SELECT TOP 1

    A.PatientAdmissionId,

    A.PatientAdmissionNo,

    A.PatientId,

    LTRIM(RTRIM(
        ISNULL(P.FirstName, '') +
        CASE
            WHEN NULLIF(LTRIM(RTRIM(P.MiddleName)), '') IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(P.MiddleName))
            ELSE ''
        END +
        CASE
            WHEN NULLIF(LTRIM(RTRIM(P.LastName)), '') IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(P.LastName))
            ELSE ''
        END
    )) AS PatientName

FROM PatientAdmissions A

INNER JOIN Patients P
    ON P.PatientId = A.PatientId
    AND P.CompanyId = A.CompanyId

WHERE

    A.CompanyId = @CompanyId

    AND A.PatientId = @PatientId

    AND P.CompanyId = @CompanyId

    AND P.IsActive = 1

    AND UPPER(
        LTRIM(RTRIM(A.Status))
    ) IN
    (
        'ADMITTED',
        'ACTIVE',
        'UNDER TREATMENT',
        'READY FOR DISCHARGE'
    )

ORDER BY

    A.AdmissionDate DESC,

    A.AdmissionTime DESC,

    A.PatientAdmissionId DESC;
",
                    new
                    {
                        CompanyId = companyId.Value,
                        PatientId = patientId
                    }
                );

            // No open admission yields success with found false, the same shape as an invalid
            // patient id.
            if (admission == null)
            {
                return new JsonResult(new
                {
                    success = true,
                    found = false
                });
            }

            // Display text joins admission number and patient name with " - ".
            return new JsonResult(new
            {
                success = true,
                found = true,
                patientAdmissionId =
                    admission.PatientAdmissionId,
                displayText =
                    admission.PatientAdmissionNo + " - " + admission.PatientName
            });
        }

        /// <summary>
        /// Fills the patient, doctor and medicine select lists for the company and clears
        /// Admissions; it must run before any Page() return because these lists are not posted
        /// back.
        /// </summary>
        private async Task LoadDropdownsAsync(long companyId)
        {
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB")
                );

            await con.OpenAsync();

            // Patients are listed newest id first; a NULL middle name is dropped through
            // ISNULL(MiddleName + ' ', ''), and a NULL last name becomes empty.
            var patients =
                await con.QueryAsync<PatientDropdownModel>(
                    @"
SELECT
    PatientId,
    PatientCode,

    LTRIM(RTRIM(
        FirstName + ' ' +
        ISNULL(MiddleName + ' ', '') +
        ISNULL(LastName, '')
    )) AS PatientName

FROM Patients

WHERE
    CompanyId = @CompanyId
    AND IsActive = 1

ORDER BY PatientId desc;
",
                    new { CompanyId = companyId }
                );

            // Option text is "PatientCode - PatientName" with the patient id as the value.
            Patients =
                patients.Select(x =>
                    new SelectListItem
                    {
                        Value = x.PatientId.ToString(),
                        Text = x.PatientCode + " - " + x.PatientName
                    }
                ).ToList();

            // Admissions are never loaded from the database here.
            Admissions =
                new List<SelectListItem>();

            // Active doctors of the company, sorted by name.
            var doctors =
                await con.QueryAsync<DoctorDropdownModel>(
                    @"
SELECT
    DoctorId,
    DoctorName,
    Specialization

FROM Doctors

WHERE
    CompanyId = @CompanyId
    AND IsActive = 1

ORDER BY
    DoctorName;
",
                    new { CompanyId = companyId }
                );

            // Each option text is "Dr. " and the name, with " - " and the specialization appended
            // only when one is set.
            Doctors =
                doctors.Select(x =>
                    new SelectListItem
                    {
                        Value = x.DoctorId.ToString(),
                        Text =
                            string.IsNullOrWhiteSpace(x.Specialization)
                                ? "Dr. " + x.DoctorName
                                : "Dr. " + x.DoctorName + " - " + x.Specialization
                    }
                ).ToList();

            // Active, non-deleted items of the company, which is the same set the POST validation
            // accepts.
            var medicines =
                await con.QueryAsync<MedicineDropdownModel>(
                    @"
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

ORDER BY
    ItemName;
",
                    new { CompanyId = companyId }
                );

            // Option text is "ItemName [SKU] (Unit)", or "ItemName (Unit)" when the SKU is blank.
            Medicines =
                medicines.Select(x =>
                    new SelectListItem
                    {
                        Value = x.ItemId.ToString(),
                        Text =
                            string.IsNullOrWhiteSpace(x.SKU)
                                ? x.ItemName + " (" + x.UnitOfMeasure + ")"
                                : $"{x.ItemName} [{x.SKU}] ({x.UnitOfMeasure})"
                    }
                ).ToList();
        }

        /// <summary>
        /// Form model posted by the page; most rules are enforced by the manual checks in
        /// OnPostAsync rather than by these attributes alone.
        /// </summary>
        public class PrescriptionInputModel
        {
            /// <summary>
            /// Zero means no patient was chosen; the same holds for DoctorId.
            /// </summary>
            public long PatientId { get; set; }

            /// <summary>
            /// Null or non-positive means no admission; only positive values are verified against
            /// the patient.
            /// </summary>
            public long? PatientAdmissionId { get; set; }

            public long DoctorId { get; set; }

            [Required]
            [DataType(DataType.Date)]
            public DateTime PrescriptionDate { get; set; }

            /// <summary>
            /// Required has no effect on a non-nullable TimeSpan, so a missing time is detected by
            /// the default-value check in OnPostAsync.
            /// </summary>
            [Required]
            public TimeSpan PrescriptionTime { get; set; }

            [StringLength(500)]
            public string? Diagnosis { get; set; }

            [StringLength(500)]
            public string? Advice { get; set; }

            [StringLength(500)]
            public string? Notes { get; set; }

            /// <summary>
            /// Overwritten with "Active" on every POST before saving.
            /// </summary>
            [Required]
            public string Status { get; set; } = "Active";

            /// <summary>
            /// Indexed by the form as Medicines[i]; rows without an item are removed at the start
            /// of POST.
            /// </summary>
            public List<MedicineInputModel> Medicines { get; set; }
                = new List<MedicineInputModel>();
        }

        /// <summary>
        /// One medicine line of the prescription, saved as one PrescriptionDetails row.
        /// </summary>
        public class MedicineInputModel
        {
            public long? ItemId { get; set; }

            /// <summary>
            /// Dose and Duration allow 200 characters here, but OnPostAsync adds an error above 20.
            /// </summary>
            [StringLength(200)]
            public string? Dose { get; set; }

            [StringLength(200)]
            public string? Frequency { get; set; }

            [StringLength(200)]
            public string? Duration { get; set; }

            /// <summary>
            /// Defaults to 1, and OnPostAsync requires a value greater than 0 and no more than
            /// 999.99.
            /// </summary>
            public decimal Quantity { get; set; } = 1;
        }

        /// <summary>
        /// Dapper maps the query columns onto these private row types by name, so the SQL aliases
        /// must match the property names.
        /// </summary>
        private class PatientDropdownModel
        {
            public long PatientId { get; set; }

            public string PatientCode { get; set; } = "";

            public string PatientName { get; set; } = "";
        }

        /// <summary>
        /// Filled by the current-admission query; PatientName comes from the joined Patients row.
        /// </summary>
        private class AdmissionDropdownModel
        {
            public long PatientAdmissionId { get; set; }

            public long PatientId { get; set; }

            public string PatientAdmissionNo { get; set; } = "";

            public string PatientName { get; set; } = "";
        }

        private class DoctorDropdownModel
        {
            public long DoctorId { get; set; }

            public string DoctorName { get; set; } = "";

            public string? Specialization { get; set; }
        }

        private class MedicineDropdownModel
        {
            public long ItemId { get; set; }

            public string? SKU { get; set; }

            public string ItemName { get; set; } = "";

            public string UnitOfMeasure { get; set; } = "";
        }
    }
}
