/*
 * Serves the company settings page to administrators. GET and POST both require a CompanyId in the
 * session and an ADMIN role. GET reads an installation id from a file, passes it to
 * LicenseService, and shows the newest active licence activation. It then loads the company row,
 * ERP settings (stored, defaulted, or switched off by business type), the phone code, the current
 * user's profile and a user count. POST trims and length-checks the editable fields and reloads
 * the read-only fields from the database. It then updates address, phone and website, upserts ERP
 * settings for most business types, and redirects or re-renders with errors.
 */
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace TalriVan.Pages.Settings
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// These licence properties and HasLicense are not bound and are set only by GET when an
        /// active activation is found, so a POST that re-renders shows their defaults.
        /// </summary>
        public string LicenseStatus { get; set; } = "";
        public string LicenseType { get; set; } = "";
        public string LicensePlanType { get; set; } = "";
        public string InstallationId { get; set; } = "";
        /// <summary>
        /// Row shape for the licence query; Dapper fills it by matching column names to property
        /// names.
        /// </summary>
        public class LicenseDto
        {
            public long LicenseId { get; set; }
            public string LicenseType { get; set; } = "";
            public string PlanType { get; set; } = "";
            public string Status { get; set; } = "";
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
        }

        [BindProperty]
        public string CompanyName { get; set; } = "";

        [BindProperty]
        public string UEN { get; set; } = "";

        [BindProperty]
        public string CountryName { get; set; } = "";

        [BindProperty]
        public string AddressLine1 { get; set; } = "";

        [BindProperty]
        public string Pincode { get; set; } = "";

        [BindProperty]
        public string Email { get; set; } = "";

        [BindProperty]
        public string PhoneCountryCode { get; set; } = "";

        [BindProperty]
        public string Phone { get; set; } = "";

        [BindProperty]
        public string FullName { get; set; } = "";
        public int TotalUsers { get; set; }
        public bool HasLicense { get; set; }
        public DateTime? LicenseStartDate { get; set; }
        public DateTime? LicenseEndDate { get; set; }
        public long? LicenseId { get; set; }
        /// <summary>
        /// No initializers, so these stay null until assigned; POST replaces Country and Industry
        /// with database values before saving.
        /// </summary>
        [BindProperty] public string Country { get; set; }
        [BindProperty] public string AddressLine2 { get; set; }
        [BindProperty] public string Website { get; set; }
        [BindProperty] public string Industry { get; set; }
        [BindProperty] public string Designation { get; set; }

        /// <summary>
        /// Not bound; starts as "B2B", is taken from the session, and is then overwritten from the
        /// company row once that row is loaded.
        /// </summary>
        public string BusinessType { get; set; } = "B2B";

        /// <summary>
        /// Derived from UEN in both handlers: a blank UEN gives "INDIVIDUAL", any other value gives
        /// "COMPANY".
        /// </summary>
        public string CustomerType { get; set; } = "COMPANY";

        /// <summary>
        /// Model binding applies the Range rule on POST; a value outside 1–999 leaves ModelState
        /// invalid, and OnPostAsync then returns before any update.
        /// </summary>
        [BindProperty]
        [Range(1, 999, ErrorMessage = "Low stock level must be between 1 and 999")]
        public int DefaultLowStockLevel { get; set; } = 10;

        [BindProperty]
        public bool EnableWarehouse { get; set; }

        [BindProperty]
        public bool EnableLowStockAlerts { get; set; }

        [BindProperty]
        public bool EnableBulkPricing { get; set; }

        private readonly IConfiguration _config;

        private readonly LicenseService _licenseService;
        public IndexModel(
            IConfiguration config,
            LicenseService licenseService)
        {
            _config = config;
            _licenseService = licenseService;
        }

        public async Task<IActionResult> OnGetAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            if (companyId == null)
                return RedirectToPage("/Login");

            // ===== ROLE CHECK START =====
            var role = HttpContext.Session.GetString("Role");

            // A missing role is null, fails the case-insensitive comparison, and also redirects.
            if (!string.Equals(role, "ADMIN", StringComparison.OrdinalIgnoreCase))
            {
                return RedirectToPage("/AccessDenied");
            }

            // ===== ROLE CHECK END =====

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

            // Looks for the id in the machine-wide application data folder; if the file is absent,
            // InstallationId stays "" and the whole licence block below is skipped.
            var installationFile = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TalriVan",
                "installation.id");

            if (System.IO.File.Exists(installationFile))
            {
                InstallationId = await System.IO.File.ReadAllTextAsync(installationFile);
                InstallationId = InstallationId.Trim();
            }

            if (!string.IsNullOrWhiteSpace(InstallationId))
            {
                // Runs before the activation query, for the same installation and company that the
                // query then filters on.
                await _licenseService.ValidateInstallationAsync(
                    InstallationId,
                    companyId.Value
                );

                // TOP 1 with ActivationId DESC picks the most recent ACTIVE activation for this
                // installation and company; with no match the result is null and HasLicense stays
                // false.
                var license = await con.QueryFirstOrDefaultAsync<LicenseDto>(@"
            SELECT TOP 1
                l.LicenseId,
                l.LicenseType,
                l.PlanType,
                l.Status,
                l.StartDate,
                l.EndDate
            FROM LicenseActivations a
            INNER JOIN Licenses l
                ON l.LicenseId = a.LicenseId
            WHERE a.InstallationId = @InstallationId
              AND a.CompanyId = @CompanyId
              AND a.Status = 'ACTIVE'
            ORDER BY a.ActivationId DESC
        ",
           new
           {
               InstallationId = InstallationId,
               CompanyId = companyId.Value
           });

                if (license != null)
                {
                    HasLicense = true;

                    LicenseId = license.LicenseId;

                    LicenseType =
                        license.LicenseType ?? "";
                    LicensePlanType =
                        license.PlanType ?? "";
                    LicenseStatus =
                        license.Status ?? "";

                    LicenseStartDate =
                        license.StartDate;

                    LicenseEndDate =
                        license.EndDate;
                }
            }

            BusinessType =
    HttpContext.Session.GetString("BusinessType") ?? "B2B";

            // The LEFT JOIN keeps the company even when its country code has no Countries row;
            // CountryName then comes back null and is mapped to "" below.
            var company = await con.QueryFirstOrDefaultAsync<CompanyDto>(@"
    SELECT 
        c.CompanyName,
        c.UEN,
  c.BusinessType,
              c.Country,
        ct.CountryName,
        c.AddressLine1,
        c.AddressLine2,
        c.Pincode,
        c.Email,
        c.Phone,
        c.Website,
        c.Industry
    FROM Companies c
    LEFT JOIN Countries ct
        ON c.Country = ct.CountryCode
    WHERE c.CompanyId = @CompanyId
",
    new { CompanyId = companyId });

            if (company != null)
            {
                // At this point BusinessType still holds the session value, because the company's
                // own BusinessType is assigned only further down.
                if (!string.Equals(
         BusinessType,
         "SERVICES",
         StringComparison.OrdinalIgnoreCase)
     &&
     !string.Equals(
         BusinessType,
         "RESTAURANT",
         StringComparison.OrdinalIgnoreCase))
                {
                    var erpSettings = await con.QueryFirstOrDefaultAsync<ERPSettingsDto>(@"
            SELECT
                EnableWarehouse,
                EnableLowStockAlerts,
                DefaultLowStockLevel,
                EnableBulkPricing
            FROM CompanyERPSettings
            WHERE CompanyId = @CompanyId",
                        new { CompanyId = companyId.Value });

                    if (erpSettings != null)
                    {
                        EnableWarehouse = erpSettings.EnableWarehouse;
                        EnableLowStockAlerts = erpSettings.EnableLowStockAlerts;
                        DefaultLowStockLevel = erpSettings.DefaultLowStockLevel;
                        EnableBulkPricing = erpSettings.EnableBulkPricing;
                    }
                    else
                    {
                        // No stored settings row yet: warehouse and alerts default on, level 10,
                        // and bulk pricing on only for WHOLESALER.
                        EnableWarehouse = true;
                        EnableLowStockAlerts = true;
                        DefaultLowStockLevel = 10;

                        EnableBulkPricing =
                            string.Equals(
                                BusinessType,
                                "WHOLESALER",
                                StringComparison.OrdinalIgnoreCase
                            );
                    }
                }
                else
                {
                    // SERVICES and RESTAURANT get every ERP feature off and a level of 0.
                    EnableWarehouse = false;
                    EnableLowStockAlerts = false;
                    DefaultLowStockLevel = 0;
                    EnableBulkPricing = false;
                }

                CompanyName = company.CompanyName ?? "";
                UEN = company.UEN ?? "";
                CustomerType =
                    string.IsNullOrWhiteSpace(company.UEN)
                    ? "INDIVIDUAL"
                    : "COMPANY";
                BusinessType =
                    company.BusinessType ?? "B2B";
                Country = company.Country ?? "";
                CountryName = company.CountryName ?? "";
                AddressLine1 = company.AddressLine1 ?? "";
                AddressLine2 = company.AddressLine2 ?? "";
                Pincode = company.Pincode ?? "";
                Email = company.Email ?? "";
                Website = company.Website ?? "";
                // Lowercasing first lets ToTitleCase recapitalise words, so "FOOD & BEVERAGE"
                // becomes "Food & Beverage" under the current culture.
                Industry = CultureInfo.CurrentCulture.TextInfo.ToTitleCase((company.Industry ?? "").ToLower());

                // The anonymous object new { Country } supplies the parameter @Country from the
                // value just assigned; a missing code yields null and PhoneCountryCode "".
                var phoneCode =
        await con.ExecuteScalarAsync<string>(@"
                    SELECT PhoneCode
                    FROM Countries
                    WHERE CountryCode = @Country",
            new { Country });

                PhoneCountryCode = phoneCode ?? "";

                // Filtered by both company and session user, so FullName and Designation are
                // filled only for a user belonging to this company.
                var userProfile = await con.QueryFirstOrDefaultAsync<UserProfileDto>(@"
    SELECT
        FullName,
        Designation
    FROM Users
    WHERE CompanyId = @CompanyId
      AND UserId = @UserId
",
    new
    {
        CompanyId = companyId.Value,
        UserId = HttpContext.Session.GetInt32("UserId")
    }
);
                if (userProfile != null)
                {
                    FullName = userProfile.FullName ?? "";
                    Designation = userProfile.Designation ?? "";
                }

                if (!string.IsNullOrEmpty(company.Phone))
                {
                    // The stored phone is "code number", as POST writes it; splitting at the first
                    // space only keeps the rest intact, so "+65 9123 4567" shows "9123 4567".
                    if (company.Phone.Contains(" "))
                    {
                        var parts = company.Phone.Split(' ', 2);
                        Phone = parts.Length > 1 ? parts[1] : parts[0];
                    }
                    else
                    {
                        Phone = company.Phone;
                    }
                }
            }

            // Counts every user row of the company, without any role or status filter.
            var totalUsers =
                await con.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM Users WHERE CompanyId=@CompanyId",
                    new { CompanyId = companyId }
                );

            TotalUsers = totalUsers;

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            if (companyId == null)
                return RedirectToPage("/Login");

            // ===== ROLE CHECK START =====
            var role = HttpContext.Session.GetString("Role");

            if (!string.Equals(role, "ADMIN", StringComparison.OrdinalIgnoreCase))
            {
                return RedirectToPage("/AccessDenied");
            }

            // ===== ROLE CHECK END =====

            // Trim user inputs before validation
            AddressLine1 = AddressLine1?.Trim() ?? "";
            AddressLine2 = AddressLine2?.Trim() ?? "";
            Pincode = Pincode?.Trim() ?? "";
            Website = Website?.Trim() ?? "";
            Phone = Phone?.Trim() ?? "";

            // Manual length validation
            if (AddressLine1.Length > 100)
            {
                ModelState.AddModelError(
                    nameof(AddressLine1),
                    "Address Line 1 cannot exceed 100 characters."
                );
            }

            if (AddressLine2.Length > 100)
            {
                ModelState.AddModelError(
                    nameof(AddressLine2),
                    "Address Line 2 cannot exceed 100 characters."
                );
            }

            if (!string.IsNullOrWhiteSpace(Website) && Website.Length > 100)
            {
                ModelState.AddModelError(
                    nameof(Website),
                    "Website cannot exceed 100 characters."
                );
            }

            using var con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            // The company is re-read so the non-editable fields are filled from the database
            // instead of whatever the form posted.
            var company = await con.QueryFirstOrDefaultAsync<CompanyDto>(@"
        SELECT
            c.CompanyName,
            c.UEN,
                   c.BusinessType,
            c.Email,
            c.Country,
            ct.CountryName,
            c.AddressLine1,
            c.AddressLine2,
            c.Pincode,
            c.Phone,
            c.Website,
            c.Industry
        FROM Companies c
        LEFT JOIN Countries ct
            ON c.Country = ct.CountryCode
        WHERE c.CompanyId = @CompanyId",
    new { CompanyId = companyId.Value });

            // Restore protected readonly values
            if (company == null)
            {
                // The empty key makes this a page-level error instead of one tied to a field.
                ModelState.AddModelError(
                    "",
                    "Company information could not be found."
                );

                BusinessType =
                    HttpContext.Session.GetString("BusinessType")
                    ?? "B2B";

                return Page();
            }
            CompanyName = company.CompanyName ?? "";
            UEN = company.UEN ?? "";
            CustomerType =
                string.IsNullOrWhiteSpace(company.UEN)
                ? "INDIVIDUAL"
                : "COMPANY";
            BusinessType =
                company.BusinessType ?? "B2B";
            Email = company.Email ?? "";
            Country = company.Country ?? "";
            CountryName = company.CountryName ?? "";
            // Stored as is here, without the title-casing that GET applies.
            Industry = company.Industry ?? "";

            // Covers both the Range rule on DefaultLowStockLevel and the manual length errors;
            // BusinessType is reset to the session value before rendering.
            if (!ModelState.IsValid)
            {
                BusinessType =
                    HttpContext.Session.GetString("BusinessType")
                    ?? "B2B";

                return Page();
            }
            // Joins the bound code and number with one space, and Trim drops that space when
            // either part is empty: "+65" and "91234567" give "+65 91234567", while "" and
            // "91234567" give "91234567".
            var fullPhone = $"{PhoneCountryCode} {Phone}".Trim();

            // Only these five columns and UpdatedAt are written; name, UEN, email, country and
            // industry keep their stored values.
            var rowsAffected = await con.ExecuteAsync(@"
    UPDATE Companies
    SET
        AddressLine1 = @AddressLine1,
        AddressLine2 = @AddressLine2,
        Pincode = @Pincode,
        Phone = @Phone,
        Website = @Website,
        UpdatedAt = SYSUTCDATETIME()
    WHERE CompanyId = @CompanyId
",
    new
    {
        AddressLine1,
        AddressLine2,
        Pincode,
        Phone = fullPhone,
        Website,
        CompanyId = companyId.Value
    });

            // ------------------------------------
            // SAVE ERP SETTINGS
            // ------------------------------------

            if (!string.Equals(
         BusinessType,
         "SERVICES",
         StringComparison.OrdinalIgnoreCase)
     &&
     !string.Equals(
         BusinessType,
         "RESTAURANT",
         StringComparison.OrdinalIgnoreCase))
            {
                // Checked against the company row's BusinessType. The statement updates the
                // existing row or inserts one with CreatedAt in a single batch, and it runs before
                // the rowsAffected check below.
                await con.ExecuteAsync(@"
        IF EXISTS
        (
            SELECT 1
            FROM CompanyERPSettings
            WHERE CompanyId = @CompanyId
        )
        BEGIN
            UPDATE CompanyERPSettings
            SET
                EnableWarehouse = @EnableWarehouse,
                EnableLowStockAlerts = @EnableLowStockAlerts,
                DefaultLowStockLevel = @DefaultLowStockLevel,
                EnableBulkPricing = @EnableBulkPricing,
                UpdatedAt = SYSUTCDATETIME()
            WHERE CompanyId = @CompanyId
        END
        ELSE
        BEGIN
            INSERT INTO CompanyERPSettings
            (
                CompanyId,
                EnableWarehouse,
                EnableLowStockAlerts,
                DefaultLowStockLevel,
                EnableBulkPricing,
                CreatedAt
            )
            VALUES
            (
                @CompanyId,
                @EnableWarehouse,
                @EnableLowStockAlerts,
                @DefaultLowStockLevel,
                @EnableBulkPricing,
                SYSUTCDATETIME()
            )
        END
    ",
                    new
                    {
                        CompanyId = companyId.Value,
                        EnableWarehouse,
                        EnableLowStockAlerts,
                        DefaultLowStockLevel,
                        EnableBulkPricing
                    });
            }

            // rowsAffected comes only from the company UPDATE, not from the ERP settings
            // statement.
            if (rowsAffected == 0)
            {
                ModelState.AddModelError(
                    "",
                    "No company record was updated."
                );

                BusinessType =
                    HttpContext.Session.GetString("BusinessType")
                    ?? "B2B";

                return Page();
            }

            // Redirecting to this same page runs GET again, which reloads every value and shows
            // the TempData message.
            TempData["Message"] =
                "Company settings saved successfully.";

            return RedirectToPage();
        }


        /// <summary>
        /// Dapper assigns null for NULL columns, which is why callers still apply ?? "".
        /// CustomerType is not in either SELECT, so it always keeps its initializer.
        /// </summary>
        public class CompanyDto
        {
            public string CompanyName { get; set; } = "";
            public string UEN { get; set; } = "";
            public string CustomerType { get; set; } = "COMPANY";
            public string BusinessType { get; set; } = "B2B";
            public string Country { get; set; } = "";
            public string CountryName { get; set; } = "";
            public string AddressLine1 { get; set; } = "";
            public string AddressLine2 { get; set; } = "";
            public string Pincode { get; set; } = "";
            public string Email { get; set; } = "";
            public string Phone { get; set; } = "";
            public string Website { get; set; } = "";
            public string Industry { get; set; } = "";
        }


        public class UserProfileDto
        {
            public string FullName { get; set; } = "";
            public string? Designation { get; set; }
        }

        /// <summary>
        /// Row shape for CompanyERPSettings; both handlers read it only after excluding SERVICES
        /// and RESTAURANT.
        /// </summary>
        public class ERPSettingsDto
        {
            public bool EnableWarehouse { get; set; }

            public bool EnableLowStockAlerts { get; set; }

            public int DefaultLowStockLevel { get; set; }

            public bool EnableBulkPricing { get; set; }
        }
    }
}
