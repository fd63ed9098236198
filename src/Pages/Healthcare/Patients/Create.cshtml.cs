/*
 * Runs the page for creating a patient record, and for a self-pay patient it also creates an
 * individual payer customer. GET needs a company in session and the PATIENT_CREATE permission,
 * then fills the payer and country dropdowns and defaults the country to the company's own. POST
 * trims the input, reloads both dropdowns so every early return re-renders a complete form, and
 * runs its checks in order. It then opens one transaction that allocates the next patient code,
 * inserts the customer when self-pay, inserts the patient, commits and redirects. A separate GET
 * handler returns a country's dialling code as JSON, and each helper opens its own connection to
 * the "B2BDB" database.
 */
using TalriVan.Services;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Dapper;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace TalriVan.Pages.Healthcare.Patients
{
    /// <summary>
    /// Page model for the patient create form. Its handlers read CompanyId and UserId from session
    /// rather than from posted data.
    /// </summary>
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Both page handlers check the PATIENT_CREATE code with this service before they touch the
        /// database.
        /// </summary>
        private readonly PermissionService _permissionService;

        /// <summary>
        /// BindProperty binds on POST only, so on GET this holds a fresh instance that OnGetAsync
        /// fills with defaults.
        /// </summary>
        [BindProperty]
        public PatientInputModel Patient { get; set; } = new();

        /// <summary>
        /// Options for the payer dropdown. The first entry has an empty value, which model binding
        /// turns into a null CustomerId, and a null CustomerId is what marks a self-pay patient.
        /// </summary>
        public List<SelectListItem> Customers { get; set; } = new();

        /// <summary>
        /// Country code and name pairs. The code is what gets posted as Patient.Country and used in
        /// the currency and phone code lookups.
        /// </summary>
        public List<SelectListItem> Countries { get; set; } = new();

        public CreateModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public async Task<IActionResult> OnGetAsync()
        {
            // A missing CompanyId means no company session, so the user goes to login before any
            // permission check.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            if (!await _permissionService.HasPermission(
                    HttpContext,
                    "PATIENT_CREATE"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // The dropdowns must be loaded before Page() returns, or the form renders with empty
            // selects.
            await LoadCustomers(companyId.Value);

            await LoadCountries();

            var companyCountry =
                await GetCompanyCountryCode(companyId.Value);

            // Leaves Country null when the company has no country or no row, so the user must pick
            // one.
            if (!string.IsNullOrWhiteSpace(companyCountry))
            {
                Patient.Country = companyCountry;
            }

            Patient.IsActive = true;

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // UserId is required here but not on GET, because it becomes CreatedBy on both
            // inserted rows.
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            if (!await _permissionService.HasPermission(
                    HttpContext,
                    "PATIENT_CREATE"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // NORMALIZATION

            Patient.FirstName = Patient.FirstName?.Trim() ?? "";
            // ModelState was already computed during binding, so the attribute checks seen at the
            // IsValid test ran on the untrimmed values. Trimming affects only the manual checks
            // and SQL below. Blank fields bind as null and stay null; FirstName and LastName fall
            // back to "".
            Patient.MiddleName = Patient.MiddleName?.Trim();
            Patient.LastName = Patient.LastName?.Trim() ?? "";
            Patient.Title = Patient.Title?.Trim();
            Patient.Gender = Patient.Gender?.Trim();
            Patient.BloodGroup = Patient.BloodGroup?.Trim();
            Patient.MaritalStatus = Patient.MaritalStatus?.Trim();

            Patient.MobileNo = Patient.MobileNo?.Trim();
            Patient.AlternateMobile = Patient.AlternateMobile?.Trim();
            // Lower-cased here so the duplicate-email query and the stored patient email use the
            // same form.
            Patient.Email = Patient.Email?.Trim().ToLower();

            Patient.AddressLine1 = Patient.AddressLine1?.Trim();
            Patient.City = Patient.City?.Trim();
            Patient.State = Patient.State?.Trim();
            Patient.Country = Patient.Country?.Trim();
            Patient.PostalCode = Patient.PostalCode?.Trim();

            Patient.EmergencyContactName =
                Patient.EmergencyContactName?.Trim();

            Patient.EmergencyRelationship =
                Patient.EmergencyRelationship?.Trim();

            Patient.EmergencyMobile =
                Patient.EmergencyMobile?.Trim();

            Patient.PolicyNumber =
                Patient.PolicyNumber?.Trim();

            Patient.MemberId =
                Patient.MemberId?.Trim();

            Patient.Allergies =
                Patient.Allergies?.Trim();

            Patient.MedicalNotes =
                Patient.MedicalNotes?.Trim();

            // Reloaded before any validation exit, because every later return Page() re-renders
            // the form and needs both lists.
            await LoadCustomers(companyId.Value);
            await LoadCountries();

            if (!ModelState.IsValid)
                return Page();

            // DOB validation
            if (Patient.DateOfBirth.HasValue &&
                Patient.DateOfBirth.Value.Date >= DateTime.Today)
            {
                // Today's date is rejected as well as future dates. A birth date of yesterday
                // passes, and one equal to DateTime.Today fails.
                ModelState.AddModelError(
                    "Patient.DateOfBirth",
                    "Date of Birth must be a past date.");

                return Page();
            }
            if (!string.IsNullOrWhiteSpace(Patient.Email))
            {
                var emailRegex =
                    @"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$";

                if (!System.Text.RegularExpressions.Regex.IsMatch(
                        Patient.Email,
                        emailRegex,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    ModelState.AddModelError(
                        "Patient.Email",
                        "Enter a valid email address.");

                    return Page();
                }
            }

            // Checked again on the trimmed value, and reported under the same key as the attribute
            // error so it shows beside the country field.
            if (string.IsNullOrWhiteSpace(Patient.Country))
            {
                ModelState.AddModelError(
                    "Patient.Country",
                    "Country is required.");

                return Page();
            }

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            // This one connection serves the duplicate check, the payer and subscription lookups,
            // and later the transaction. The using declaration disposes it when the handler exits.
            await con.OpenAsync();

            // DUPLICATE CHECK BEFORE TRANSACTION

            int duplicateCount =
                await con.ExecuteScalarAsync<int>(
                @"
                SELECT COUNT(*)
                FROM Patients
                WHERE CompanyId = @CompanyId
                  AND LOWER(LTRIM(RTRIM(FirstName))) =
                      LOWER(LTRIM(RTRIM(@FirstName)))
                  AND LOWER(LTRIM(RTRIM(LastName))) =
                      LOWER(LTRIM(RTRIM(@LastName)))
                  AND DateOfBirth = @DateOfBirth
                  AND (MobileNo = @MobileNo
                       OR (MobileNo IS NULL AND @MobileNo IS NULL))
                ",
                new
                {
                    CompanyId = companyId.Value,
                    Patient.FirstName,
                    Patient.LastName,
                    Patient.DateOfBirth,
                    Patient.MobileNo
                });

            // The query above matches within the company on first and last name, ignoring case and
            // outer spaces, plus the same date of birth and the same mobile. A blank mobile binds
            // as null, so it matches only rows whose MobileNo is also null. For example, "ann"
            // matches a stored " Ann ".
            if (duplicateCount > 0)
            {
                ModelState.AddModelError(
                    "",
                    "Patient already exists.");

                return Page();
            }

            // Picking the "Self Pay" option posts an empty value, which gives a null CustomerId.
            bool isSelfPay =
                Patient.CustomerId == null;

            if (!isSelfPay)
            {
                // A posted payer id must belong to this company and be ACTIVE and not deleted, so
                // a hand-edited form cannot link another company's customer.
                var validPayer = await con.ExecuteScalarAsync<int>(
                @"
            SELECT COUNT(1)
            FROM Customers
            WHERE CustomerId = @CustomerId
              AND CompanyId = @CompanyId
              AND Status = 'ACTIVE'
              AND IsDeleted = 0
            ",
                new
                {
                    CustomerId = Patient.CustomerId.Value,
                    CompanyId = companyId.Value
                });

                if (validPayer == 0)
                {
                    ModelState.AddModelError(
                        "Patient.CustomerId",
                        "Selected insurance payer is invalid or inactive.");

                    return Page();
                }

                // An insured patient must carry a policy number. Self-pay patients skip this
                // check.
                if (string.IsNullOrWhiteSpace(Patient.PolicyNumber))
                {
                    ModelState.AddModelError(
                        "Patient.PolicyNumber",
                        "Policy Number is required when Insurance is selected.");

                    return Page();
                }
            }
            // Only self-pay creates a customer row, so the subscription status and customer quota
            // are enforced only on this path.
            if (isSelfPay)
            {
                // Takes the subscription with the highest SubscriptionId as the current one and
                // joins its plan to get MaxCustomers. A company with no subscription row gets null
                // and is stopped below.
                var subscription =
                    await con.QueryFirstOrDefaultAsync<SubscriptionInfo>(
                    @"
            SELECT TOP 1
                cs.SubscriptionStatus AS Status,
                cs.EndDate,
                p.MaxCustomers
            FROM CompanySubscriptions cs
            INNER JOIN SubscriptionPlans p
                ON cs.PlanId = p.PlanId
            WHERE cs.CompanyId = @CompanyId
            ORDER BY cs.SubscriptionId DESC
            ",
                    new
                    {
                        CompanyId = companyId.Value
                    });

                if (subscription == null)
                {
                    ModelState.AddModelError(
                        "",
                        "No active subscription found.");

                    return Page();
                }

                // The status comparison ignores case, so "active" and "Active" both pass.
                if (!string.Equals(
                        subscription.Status,
                        "ACTIVE",
                        StringComparison.OrdinalIgnoreCase))
                {
                    ModelState.AddModelError(
                        "",
                        "Subscription is inactive.");

                    return Page();
                }

                // A null EndDate means no expiry. Otherwise the date is compared against UTC now.
                if (subscription.EndDate.HasValue &&
                    subscription.EndDate.Value < DateTime.UtcNow)
                {
                    ModelState.AddModelError(
                        "",
                        "Your subscription has expired.");

                    return Page();
                }

                // Counts every undeleted customer of the company of any type, including the payer
                // companies and earlier self-pay individuals.
                int existingCustomers =
                    await con.ExecuteScalarAsync<int>(
                    @"
            SELECT COUNT(*)
            FROM Customers
            WHERE CompanyId = @CompanyId
              AND IsDeleted = 0
            ",
                    new
                    {
                        CompanyId = companyId.Value
                    });

                // A null MaxCustomers means no limit. With a limit of 50, 49 existing customers
                // allow one more and 50 block the request.
                if (subscription.MaxCustomers.HasValue &&
                    existingCustomers >= subscription.MaxCustomers.Value)
                {
                    ModelState.AddModelError(
                        "",
                        $"Customer limit reached ({subscription.MaxCustomers}).");

                    return Page();
                }
            }
            // The currency is only written to the new customer row, so it stays null for insured
            // patients.
            string? currency = null;

            if (isSelfPay)
            {
                // ExecuteScalar returns the first column of the first row, so if several active
                // currencies share the country, one of them is taken.
                currency =
                    await con.ExecuteScalarAsync<string>(
                    @"
            SELECT CurrencyCode
            FROM Currencies
            WHERE CountryCode = @Country
              AND IsActive = 1
            ",
                    new
                    {
                        Country = Patient.Country
                    });

                if (string.IsNullOrWhiteSpace(currency))
                {
                    ModelState.AddModelError(
                        "Patient.Country",
                        "Currency is not configured for the selected country.");

                    return Page();
                }
            }

            // Looked up on both paths, but the result is only used in the customer's Phone column.
            var phoneCode =
                await con.ExecuteScalarAsync<string>(
                    @"
                SELECT PhoneCode
                FROM Countries
                WHERE CountryCode = @Country
                  AND IsActive = 1
                ",
                    new { Country = Patient.Country });

            // With phone code "+1" and mobile "5550100" this gives "+1 5550100". With a null
            // mobile the trim leaves just "+1". With no phone code it is the bare mobile, possibly
            // null.
            string fullPhone =
                string.IsNullOrWhiteSpace(phoneCode)
                    ? Patient.MobileNo
                    : $"{phoneCode} {Patient.MobileNo}".Trim();

            // Every command from here on must pass tran, since SqlClient rejects commands on a
            // connection that has an open transaction unless they are enlisted in it.
            using var tran = con.BeginTransaction();

            try
            {
                // TABLOCKX holds an exclusive lock on Patients until commit or rollback, so
                // concurrent creates wait here. If the highest PatientId is 41 this yields 42, and
                // an empty table yields 1.
                var nextId = await con.ExecuteScalarAsync<long>(
                @"
                    SELECT ISNULL(MAX(PatientId), 0) + 1
                    FROM Patients WITH (TABLOCKX)
                    ",
                null,
                tran);

                // D8 zero-pads to eight digits, so 42 becomes PAT-00000042. Larger numbers simply
                // make the code longer.
                string patientCode =
                    $"PAT-{nextId:D8}";

                // For an insured patient this keeps the chosen payer. For self-pay it is replaced
                // by the id of the customer inserted below.
                long? customerId = Patient.CustomerId;

                if (isSelfPay)
                {
                    string customerEmail =
                        string.IsNullOrWhiteSpace(Patient.Email)
                            ? patientCode.Replace("-", "").ToLowerInvariant() + "@xyz.com"
                            : Patient.Email.Trim().ToLowerInvariant();

                    string customerName =
                        (Patient.FirstName + " " + Patient.LastName).Trim();

                    // Name clashes only rename the new customer and never block it. With a clash,
                    // "Ann Lee" becomes "Ann Lee (PAT-00000042)".
                    int duplicateName =
                        await con.ExecuteScalarAsync<int>(
                        @"
            SELECT COUNT(1)
            FROM Customers
            WHERE LOWER(LTRIM(RTRIM(CustomerName))) =
                  LOWER(LTRIM(RTRIM(@CustomerName)))
              AND CompanyId = @CompanyId
              AND IsDeleted = 0
            ",
                        new
                        {
                            CustomerName = customerName,
                            CompanyId = companyId.Value
                        },
                        tran);

                    if (duplicateName > 0)
                    {
                        customerName = customerName + " (" + patientCode + ")";
                    }
                    int duplicateEmail =
                        await con.ExecuteScalarAsync<int>(
                        @"
            SELECT COUNT(1)
            FROM Customers
            WHERE LOWER(LTRIM(RTRIM(Email))) =
                  LOWER(LTRIM(RTRIM(@Email)))
              AND CompanyId = @CompanyId
              AND IsDeleted = 0
            ",
                        new
                        {
                            Email = customerEmail,
                            CompanyId = companyId.Value
                        },
                        tran);

                    // Unlike a name clash, an email clash aborts the request. The rollback
                    // releases the table lock before the form is shown again.
                    if (duplicateEmail > 0)
                    {
                        await tran.RollbackAsync();

                        ModelState.AddModelError(
                            "Patient.Email",
                            "This email address is already linked to another Customer.");

                        return Page();
                    }

                    // CustomerCode comes from the SeqCustomerCode sequence padded to eight digits,
                    // so 7 gives CUS-00000007, and SCOPE_IDENTITY returns the new CustomerId. The
                    // row is typed 'Individual', so LoadCustomers, which lists only 'Company'
                    // customers, never offers it as a payer. Billing and shipping both take
                    // AddressLine1.
                    customerId =
                        await con.ExecuteScalarAsync<long>(
                        @"
            INSERT INTO Customers
            (
                CustomerCode,
                CustomerName,
                CustomerType,
CustomerCategory,
                ContactPerson,
                UEN,
                Email,
                Phone,
                BillingAddress,
                ShippingAddress,
                City,
                Country,
                PostalCode,
                Currency,
                PaymentTerms,
                CreditLimit,
                Status,
                CompanyId,
                IsDeleted,
                CreatedAt,
                CreatedBy,
                UpdatedAt,
                UpdatedBy
            )
            VALUES
            (
                'CUS-' +
                RIGHT(
                    '00000000' +
                    CAST(
                        NEXT VALUE FOR SeqCustomerCode
                        AS VARCHAR
                    ),
                    8
                ),

                @CustomerName,
                'Individual',
'PAYER',
                @ContactPerson,
                NULL,
                @Email,
                @Phone,
                @BillingAddress,
                @ShippingAddress,
                @City,
                @Country,
                @PostalCode,
                @Currency,
                'Immediate',
                0,
                'ACTIVE',
                @CompanyId,
                0,
                SYSUTCDATETIME(),
                @UserId,
                NULL,
                NULL
            );

            SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
            ",
                        new
                        {
                            CustomerName = customerName,
                            ContactPerson = customerName,
                            Email = customerEmail,
                            Phone = fullPhone,
                            BillingAddress = Patient.AddressLine1,
                            ShippingAddress = Patient.AddressLine1,
                            Patient.City,
                            Patient.Country,
                            Patient.PostalCode,
                            Currency = currency,
                            CompanyId = companyId.Value,
                            UserId = userId.Value
                        },
                        tran);
                }


                // CustomerId is either the validated payer or the customer just inserted, so the
                // patient row never points at an uncommitted id from another request. CreatedAt
                // uses the server's local clock through SYSDATETIME, while the customer row uses a
                // UTC stamp.
                await con.ExecuteAsync(
                    @"
                INSERT INTO Patients
                (
                    CompanyId,
                    PatientCode,
                    Title,
                    FirstName,
                    MiddleName,
                    LastName,
                    Gender,
                    DateOfBirth,
                    BloodGroup,
                    MaritalStatus,
                    MobileNo,
                    AlternateMobile,
                    Email,
                    AddressLine1,
                    City,
                    State,
                    Country,
                    PostalCode,
                    EmergencyContactName,
                    EmergencyRelationship,
                    EmergencyMobile,
                    CustomerId,
                    PolicyNumber,
                    MemberId,
                    HeightCm,
                    WeightKg,
                    Allergies,
                    MedicalNotes,
                    IsActive,
                    CreatedBy,
                    CreatedAt
                )
                VALUES
                (
                    @CompanyId,
                    @PatientCode,
                    @Title,
                    @FirstName,
                    @MiddleName,
                    @LastName,
                    @Gender,
                    @DateOfBirth,
                    @BloodGroup,
                    @MaritalStatus,
                    @MobileNo,
                    @AlternateMobile,
                    @Email,
                    @AddressLine1,
                    @City,
                    @State,
                    @Country,
                    @PostalCode,
                    @EmergencyContactName,
                    @EmergencyRelationship,
                    @EmergencyMobile,
                    @CustomerId,
                    @PolicyNumber,
                    @MemberId,
                    @HeightCm,
                    @WeightKg,
                    @Allergies,
                    @MedicalNotes,
                    @IsActive,
                    @CreatedBy,
                    SYSDATETIME()
                )
                ",
                    new
                    {
                        CompanyId = companyId.Value,
                        PatientCode = patientCode,
                        Patient.Title,
                        Patient.FirstName,
                        Patient.MiddleName,
                        Patient.LastName,
                        Patient.Gender,
                        Patient.DateOfBirth,
                        Patient.BloodGroup,
                        Patient.MaritalStatus,
                        Patient.MobileNo,
                        Patient.AlternateMobile,
                        Patient.Email,
                        Patient.AddressLine1,
                        Patient.City,
                        Patient.State,
                        Patient.Country,
                        Patient.PostalCode,
                        Patient.EmergencyContactName,
                        Patient.EmergencyRelationship,
                        Patient.EmergencyMobile,
                        CustomerId = customerId,
                        Patient.PolicyNumber,
                        Patient.MemberId,
                        Patient.HeightCm,
                        Patient.WeightKg,
                        Patient.Allergies,
                        Patient.MedicalNotes,
                        Patient.IsActive,
                        CreatedBy = userId.Value
                    },
                    tran);

                // Commits the customer and patient rows together and releases the lock on
                // Patients.
                await tran.CommitAsync();

                // TempData carries the message across the redirect. The text mentions a linked
                // customer on both the self-pay and insured paths.
                TempData["Success"] =
                    "Patient " + patientCode +
                    " created successfully. Customer linked automatically.";

                return RedirectToPage("Index");
            }
            catch
            {
                // Any failure inside the transaction undoes both inserts, and the exception is
                // rethrown to the request pipeline.
                await tran.RollbackAsync();
                throw;
            }
        }
        /// <summary>
        /// Loads only the company's active, undeleted customers of type 'Company', ordered by name.
        /// Each id is cast to text so it can serve directly as an option value.
        /// </summary>
        private async Task LoadCustomers(long companyId)
        {
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            var result =
                await con.QueryAsync<SelectListItem>(
                    @"
        SELECT
            CAST(C.CustomerId AS NVARCHAR(20)) AS Value,
            C.CustomerName AS Text
        FROM Customers C
        WHERE C.CompanyId = @CompanyId
          AND C.CustomerType = 'Company'
          AND C.Status = 'ACTIVE'
          AND C.IsDeleted = 0
        ORDER BY C.CustomerName
    ",
                    new
                    {
                        CompanyId = companyId
                    });

            Customers = result.ToList();
            // Inserted at index 0 so "Self Pay" sits first and is preselected when CustomerId is
            // null.
            Customers.Insert(0,
                new SelectListItem
                {
                    Value = "",
                    Text = "Self Pay — Patient"
                });
        }

        /// <summary>
        /// Lists active countries only, so an inactive country cannot be picked here. A posted code
        /// is still looked up again in the currency and phone code queries.
        /// </summary>
        private async Task LoadCountries()
        {
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            var result =
                await con.QueryAsync<SelectListItem>(
                @"
                SELECT
                    CountryCode AS Value,
                    CountryName AS Text
                FROM Countries
                WHERE IsActive = 1
                ORDER BY CountryName
                ");

            Countries = result.ToList();
        }

        /// <summary>
        /// Returns the company's Country column with outer spaces trimmed, or null when the company
        /// row is missing or the column is null.
        /// </summary>
        private async Task<string?> GetCompanyCountryCode(
            long companyId)
        {
            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            return
                await con.ExecuteScalarAsync<string>(
                    @"
            SELECT LTRIM(RTRIM(Country))
            FROM Companies
            WHERE CompanyId = @CompanyId
            ",
                    new
                    {
                        CompanyId = companyId
                    });
        }

        /// <summary>
        /// Its attributes feed the ModelState checked in OnPostAsync. DateOfBirth is nullable so
        /// that Required can report a missing date instead of binding a default DateTime.
        /// </summary>
        public class PatientInputModel
        {
            public string? Title { get; set; }

            [Required(ErrorMessage = "First Name is required.")]
            [StringLength(50)]
            public string FirstName { get; set; } = "";

            [StringLength(50)]
            public string? MiddleName { get; set; }

            [Required(ErrorMessage = "Last Name is required.")]
            [StringLength(50)]
            public string LastName { get; set; } = "";

            [Required(ErrorMessage = "Please select Gender.")]
            public string? Gender { get; set; }

            [Required(ErrorMessage = "Date of Birth is required.")]
            [DataType(DataType.Date)]
            public DateTime? DateOfBirth { get; set; }

            public string? BloodGroup { get; set; }

            [Required(ErrorMessage = "Please select Marital Status.")]
            public string? MaritalStatus { get; set; }

            /// <summary>
            /// Digits only, between 6 and 20 of them, so "+" and spaces are rejected. A blank value
            /// binds as null, and both attributes accept null, so the field stays optional.
            /// </summary>
            [StringLength(20, MinimumLength = 6,
                ErrorMessage =
                "Mobile Number must contain 6 to 20 digits.")]
            [RegularExpression("^[0-9]{6,20}$",
                ErrorMessage =
                "Mobile Number must contain numbers only.")]
            public string? MobileNo { get; set; }

            [StringLength(20, MinimumLength = 6,
                ErrorMessage =
                "Alternate Mobile must contain 6 to 20 digits.")]
            [RegularExpression("^[0-9]{6,20}$",
                ErrorMessage =
                "Alternate Mobile must contain numbers only.")]
            public string? AlternateMobile { get; set; }

            /// <summary>
            /// Checked again against the stricter regex in OnPostAsync after trimming and
            /// lower-casing.
            /// </summary>
            [StringLength(100,
                ErrorMessage =
                "Email cannot exceed 100 characters.")]
            [EmailAddress(
                ErrorMessage =
                "Enter valid email address.")]
            public string? Email { get; set; }

            [StringLength(100)]
            public string? AddressLine1 { get; set; }

            [StringLength(50)]
            public string? City { get; set; }

            [StringLength(50)]
            public string? State { get; set; }

            /// <summary>
            /// Both Country and PostalCode are required for insured and self-pay patients alike,
            /// though only the self-pay path copies them onto a customer.
            /// </summary>
            [Required(ErrorMessage = "Country is required.")]
            [StringLength(100)]
            public string? Country { get; set; }

            [Required(ErrorMessage = "Postal Code is required.")]
            [StringLength(20)]
            public string? PostalCode { get; set; }

            [StringLength(50)]
            public string? EmergencyContactName { get; set; }

            [StringLength(20)]
            public string? EmergencyRelationship { get; set; }

            [StringLength(20, MinimumLength = 6,
                ErrorMessage =
                "Mobile must contain 6 to 20 digits.")]
            [RegularExpression("^[0-9]{6,20}$",
                ErrorMessage =
                "Mobile must contain numbers only.")]
            public string? EmergencyMobile { get; set; }

            /// <summary>
            /// Has no validation attribute. Null means self-pay, and any other value is checked
            /// against Customers in OnPostAsync.
            /// </summary>
            public long? CustomerId { get; set; }

            [StringLength(50)]
            public string? PolicyNumber { get; set; }

            [StringLength(50)]
            public string? MemberId { get; set; }

            /// <summary>
            /// Range skips null, so height and weight are optional. When given, a height of 30 and
            /// a weight of 1 pass, and 29.9 cm fails.
            /// </summary>
            [Range(30, 250,
                ErrorMessage =
                "Height must be between 30 and 250 cm.")]
            public decimal? HeightCm { get; set; }

            [Range(1, 500,
                ErrorMessage =
                "Weight must be between 1 and 500 kg.")]
            public decimal? WeightKg { get; set; }

            [StringLength(100)]
            public string? Allergies { get; set; }

            [StringLength(500)]
            public string? MedicalNotes { get; set; }

            /// <summary>
            /// Defaults to true, and OnGetAsync also sets it so the form shows the patient as
            /// active.
            /// </summary>
            public bool IsActive { get; set; } = true;
        }
        /// <summary>
        /// Dapper fills this from the subscription query by column alias: Status, EndDate and
        /// MaxCustomers.
        /// </summary>
        public class SubscriptionInfo
        {
            public string? Status { get; set; }
            public DateTime? EndDate { get; set; }
            public int? MaxCustomers { get; set; }
        }

        /// <summary>
        /// Reached through the CountryPhoneCode named handler and returns {"phoneCode": …}. An
        /// empty string comes back when the code is blank, when there is no company in session, or
        /// when no active country matches.
        /// </summary>
        public async Task<IActionResult> OnGetCountryPhoneCodeAsync(
    string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
                return new JsonResult(new { phoneCode = "" });

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return new JsonResult(new { phoneCode = "" });

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            var phoneCode =
                await con.ExecuteScalarAsync<string>(
                    @"
                SELECT PhoneCode
                FROM Countries
                WHERE CountryCode = @CountryCode
                  AND IsActive = 1
                ",
                    new
                    {
                        CountryCode = countryCode.Trim()
                    });

            return new JsonResult(new
            {
                phoneCode = phoneCode ?? ""
            });
        }

    }
}
